// Stand-in for the App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), a cloud service
// that is not served here. It keeps the calls that GenLib makes: after Start with Crashes, an
// unhandled exception becomes a report that goes through the Crashes callbacks and events and,
// with no service to take it, ends in FailedToSendErrorReport. Analytics and the user id only log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AppCenter.Crashes;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string SdkVersion
        {
            get { return "stand-in"; }
        }

        /// <summary>
        /// This stub only logs and, when Crashes is listed, hooks UnhandledException; the App
        /// Center SDK also uses the app secret to send data to its service.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Trace.TraceInformation("AppCenter stand-in: started with {0} service(s).", services.Length);
            if (services.Contains(typeof(Crashes.Crashes)))
            {
                AppDomain.CurrentDomain.UnhandledException += Crashes.Crashes.OnUnhandledException;
            }
        }

        public static void SetUserId(string userId)
        {
            Trace.TraceInformation("AppCenter stand-in: user id \"{0}\".", userId);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name)
        {
            Trace.TraceInformation("AppCenter stand-in: event \"{0}\".", name);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments;
        public static Func<ErrorReport, bool> ShouldProcessErrorReport;
        public static event EventHandler<ErrorReportEventArgs> SendingErrorReport;
        public static event EventHandler<ErrorReportEventArgs> SentErrorReport;
        public static event EventHandler<ErrorReportEventArgs> FailedToSendErrorReport;

        /// <summary>
        /// Registered by AppCenter.Start; turns the exception into a report.
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var report = new ErrorReport();
            if (ShouldProcessErrorReport != null && !ShouldProcessErrorReport(report))
            {
                return;
            }
            var args = new ErrorReportEventArgs { Report = report };
            if (SendingErrorReport != null)
            {
                SendingErrorReport(null, args);
            }
            if (GetErrorAttachments != null)
            {
                report.Attachments = GetErrorAttachments(report);
            }
            // Every report ends as failed here and SentErrorReport is never raised; the App Center
            // SDK sends the report and raises SentErrorReport when sending succeeds.
            args.Exception = new InvalidOperationException("No App Center service is reachable.");
            if (FailedToSendErrorReport != null)
            {
                FailedToSendErrorReport(null, args);
            }
        }
    }

    public class ErrorReport
    {
        public ErrorReport()
        {
            Id = Guid.NewGuid().ToString();
            Device = System.Environment.MachineName;
            AppStartTime = Process.GetCurrentProcess().StartTime;
            AppErrorTime = DateTime.Now;
        }

        public string Id { get; private set; }
        public string Device { get; private set; }
        public DateTimeOffset AppStartTime { get; private set; }
        public DateTimeOffset AppErrorTime { get; private set; }
        public IEnumerable<ErrorAttachmentLog> Attachments { get; internal set; }
    }

    public class ErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; set; }
        public Exception Exception { get; set; }
    }

    public class ErrorAttachmentLog
    {
        public string FileName { get; private set; }
        public string ContentType { get; private set; }
        public byte[] Data { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return AttachmentWithBinary(System.Text.Encoding.UTF8.GetBytes(text), fileName, "text/plain");
        }

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string fileName, string contentType)
        {
            return new ErrorAttachmentLog { Data = data, FileName = fileName, ContentType = contentType };
        }
    }
}
