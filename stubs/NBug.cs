// A small working replacement for NBug, a crash-report library that is not served here. It keeps
// the members that GenLib calls: on an exception it raises ProcessingException, writes a zip report
// holding the exception text into StoragePath (keeping at most MaxQueuedReports), says so through
// InternalLogWritten and posts each report to each Http destination. It writes no memory dumps.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

namespace NBug
{
    public static class Settings
    {
        public static bool ReleaseMode { get; set; }
        /// <summary>
        /// Stored only: NBug stops reporting after this many days, while this stub always reports.
        /// </summary>
        public static int StopReportingAfter { get; set; }
        public static string StoragePath { get; set; }
        /// <summary>
        /// Stored only: the stub shows no window in any mode, whereas NBug chooses its dialog from
        /// this setting.
        /// </summary>
        public static Enums.UIMode UIMode { get; set; }
        public static Enums.MiniDumpType MiniDumpType { get; set; }
        public static int MaxQueuedReports { get; set; }
        public static List<Core.Submission.Web.Http> Destinations = new List<Core.Submission.Web.Http>();

        public static event Action<string, Enums.LoggerCategory> InternalLogWritten;
        public static event Action<Exception, Core.Reporting.Info.Report> ProcessingException;

        internal static void Log(string message, Enums.LoggerCategory category)
        {
            if (InternalLogWritten != null)
            {
                InternalLogWritten(message, category);
            }
        }

        internal static void OnProcessingException(Exception exception, Core.Reporting.Info.Report report)
        {
            if (ProcessingException != null)
            {
                ProcessingException(exception, report);
            }
        }
    }

    public static class Handler
    {
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Report(e.ExceptionObject as Exception);
        }

        public static void ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Report(e.Exception);
        }

        private static void Report(Exception exception)
        {
            var report = new Core.Reporting.Info.Report(exception);
            Settings.OnProcessingException(exception, report);

            string file;
            try
            {
                Directory.CreateDirectory(Settings.StoragePath);
                var old = Directory.GetFiles(Settings.StoragePath, "Exception_*.zip").OrderBy(f => f).ToList();
                while (old.Count > 0 && old.Count >= Settings.MaxQueuedReports)
                {
                    File.Delete(old[0]);
                    old.RemoveAt(0);
                }

                file = Path.Combine(Settings.StoragePath, "Exception_" + report.Time.ToString("yyyyMMdd_HHmmss_fff") + ".zip");
                using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("Exception.txt").Open()))
                {
                    writer.Write(report.Text);
                }
            }
            catch (Exception ex)
            {
                Settings.Log("Failed to write the report: " + ex.Message, Enums.LoggerCategory.NBugError);
                return;
            }
            Settings.Log("Created a new report file: " + file, Enums.LoggerCategory.NBugInfo);

            foreach (var destination in Settings.Destinations)
            {
                try
                {
                    destination.Send(file);
                    Settings.Log("Submitted " + file + " to " + destination.Url, Enums.LoggerCategory.NBugInfo);
                }
                catch (Exception ex)
                {
                    Settings.Log("Failed to submit to " + destination.Url + ": " + ex.Message, Enums.LoggerCategory.NBugWarning);
                }
            }
        }
    }
}

namespace NBug.Enums
{
    /// <summary>
    /// NBug's UIMode also has Auto, Minimal, Normal and Full; only None exists here.
    /// </summary>
    public enum UIMode { None }

    public enum MiniDumpType { None, Full }

    public enum LoggerCategory { NBugInfo, NBugTrace, NBugWarning, NBugError }
}

namespace NBug.Core.Reporting.Info
{
    public class Report
    {
        public Report(Exception exception)
        {
            Time = DateTime.Now;
            Text = Convert.ToString(exception);
        }

        public DateTime Time { get; private set; }
        public string Text { get; private set; }
    }
}

namespace NBug.Core.Submission.Web
{
    public class Http
    {
        public string Url { get; set; }

        internal void Send(string file)
        {
            using (var client = new WebClient())
            {
                client.UploadFile(Url, file);
            }
        }
    }
}
