/*
 * Sets up crash reporting and a memory watchdog for the program. Init wires App Center crash
 * callbacks, which attach device IDs and a zip of log, config and data files to each report. Setup
 * registers NBug for unhandled exceptions, picks local or HTTP report storage from Config.Vars,
 * schedules cleanup of old reports and starts a timer that samples process memory. When NBug
 * processes a fatal exception, a new thread schedules a delayed restart or reboot and shows a
 * strip notice; a later NBug log message signalling a written report carries that action out at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.IO;
using GenLib.Configuration;
using GenLib.VTC;


namespace GenLib.Utils
{
    // AppCenter docs: https://docs.microsoft.com/en-us/appcenter/sdk/getting-started/windows-uwp
    /// <summary>
    /// Two crash paths live here: App Center via Init and NBug via Setup. Setup also runs a
    /// memory check that throws on purpose after repeated overruns, so the crash handlers
    /// restart the program or reboot the device.
    /// </summary>
    public static class CrashReporter
    {
        static readonly string LogSource = "CrashReporter";
        /// <summary>
        /// Counts consecutive timer ticks above the memory threshold. Any tick that does not
        /// qualify resets it to 0, so only an unbroken run of over-limit samples leads to the
        /// exception.
        /// </summary>
        static int _memUsageAlertCount = 0;
        /// <summary>
        /// Set once, just before the memory exception is thrown, and never cleared. The exception
        /// is therefore raised at most once, while memory is still logged on every tick.
        /// </summary>
        static bool _stopCheckingMemoryUsage = false;
        /// <summary>
        /// Held in a static field so the timer stays referenced and keeps firing.
        /// </summary>
        static System.Threading.Timer _processMonitorTimer;
        /// <summary>
        /// Created only in RestartOnFatalError, on its own thread after the restart or reboot is
        /// scheduled, so OnInternalLogWritten may find it still null.
        /// </summary>
        static CrashReportMessageBox _crashMessageBox;

        #region AppCenter Crash Reporter

        /// <summary>
        /// The handlers and the attachment callback are set before AppCenter.Start.
        /// ShouldProcessErrorReport returns true, so every report is sent without filtering.
        /// </summary>
        public static void Init(string appSecret)
        {
            Crashes.GetErrorAttachments = OnGetErrorAttachments;
            Crashes.ShouldProcessErrorReport = (report) => true;
            Crashes.SendingErrorReport += (sender, e) =>
            {
                Logger.Info(LogSource, string.Format("Sending error report: Id={0}, Device={1}, AppStartTime={2}, AppErrorTime={3}", 
                    e.Report.Id, e.Report.Device, e.Report.AppStartTime, e.Report.AppErrorTime));
            };

            Crashes.SentErrorReport += (sender, e) =>
            {
                Logger.Info(LogSource, "Error report sent successfully.");
            };

            Crashes.FailedToSendErrorReport += (sender, e) =>
            {
                Logger.Error(LogSource, string.Format("Failed to send error report: {0}", e.Exception));
            };

            // Force WinForms to always throw exception when unhandled exception occurs, so it will
            // be captured by AppCenter
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            AppCenter.Start(appSecret, typeof(Analytics), typeof(Crashes));

            Logger.Info(LogSource, string.Format("AppCenter inited. SDK VERSION={0}", AppCenter.SdkVersion));
        }

        public static void SetUserId(string userId)
        {
            AppCenter.SetUserId(userId);
            Logger.Info(LogSource, string.Format("Set user id to \"{0}\"", userId));
        }

        /// <summary>
        /// Called by App Center for each error report. It builds up to two attachments: a text line
        /// of IDs when device.txt exists under CodePath, and a zip of the data folder plus matching
        /// text, JSON and log files. If the zip cannot be read, the list holds only the device line
        /// or is empty.
        /// </summary>
        private static List<ErrorAttachmentLog> OnGetErrorAttachments(ErrorReport report)
        {
            long teamViewerId = TeamViewer.GetTeamViewerId();
            Logger.Info(LogSource, string.Format("TeamViewer ID: {0}", teamViewerId));
            List<ErrorAttachmentLog> attachments = new List<ErrorAttachmentLog>();

            string codePath = General.CodePath;
            string deviceFile = Path.Combine(codePath, "device.txt");
            if(File.Exists(deviceFile))
            {
                Device.LoadDeviceInfo();
                List<string> ids = new List<string>();
                Device.DeviceItems.ForEach(x => ids.Add(x.Id));
                // Device item IDs are comma-joined, so items A and B give DeviceID: "A,B". The
                // attachment carries this built line, not the contents of device.txt, whose
                // existence only decides whether the line is added.
                string text = string.Format("DeviceID: \"{0}\", TeamViewerID: \"{1}\"", string.Join(",", ids), teamViewerId);                
                attachments.Add(ErrorAttachmentLog.AttachmentWithText(text, deviceFile));
            }

            DiagnoDataSender diag = new DiagnoDataSender();
            diag.AddAttachments(Path.Combine(codePath, "data"), "*.*");   // Data folder
            diag.AddAttachments(codePath, "*.txt");
            diag.AddAttachments(codePath, "*.json");
            diag.AddAttachments(codePath, "log*.TXT*");
            diag.AddAttachments(codePath, "ConfigTools.log-*.*");
            string filename = diag.PutAllAttachemntsInZip();
            byte[] zipFileData = null;
            try
            {
                zipFileData = File.ReadAllBytes(filename);
            }
            catch (Exception ex)
            {
                Logger.Error(LogSource, string.Format("Failed to read zip file: {0}", ex.Message));
            }

            if(zipFileData != null)
            {
                attachments.Add(ErrorAttachmentLog.AttachmentWithBinary(zipFileData, Path.GetFileName(filename), "application/zip"));
            }

            return attachments;
        }

        #endregion // AppCenter Crash Reporter
        public static void TestCrash()
        {
            Logger.Info(LogSource, string.Format("Throwing testing exception"));
            throw new ApplicationException("Error for testing only.");
        }

        public static void TrackEvent(string eventName)
        {
            Analytics.TrackEvent(eventName);
        }

        public static void Setup()
        {
            Setup(true, null);
        }

        /// <summary>
        /// Registers the exit logger and configures NBug when useNBug is true. It then always
        /// schedules report cleanup and starts the memory timer. With useNBug false, this method
        /// adds no unhandled-exception handlers.
        /// </summary>
        public static void Setup(bool useNBug, List<string> additionalFiles)
        {
            Application.ApplicationExit += Application_ApplicationExit;

            // Get TeamViewer ID
            long teamViewerId = TeamViewer.GetTeamViewerId();
            Logger.Info(LogSource, string.Format("TeamViewer ID: {0}", teamViewerId));

            Logger.Info(LogSource, "Setting up crash reporter...");

            if (useNBug)
            {
                Logger.Info(LogSource, "Setting up NBug.");

                NBug.Settings.ReleaseMode = true;
                NBug.Settings.StopReportingAfter = 3650;
                NBug.Settings.StoragePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrashReports");
                NBug.Settings.UIMode = NBug.Enums.UIMode.None;
                NBug.Settings.MiniDumpType = Config.Vars.FatalErrorMiniDump;
                NBug.Settings.MaxQueuedReports = 10;
                // Full dumps stay local: no HTTP destinations are added, reports go to
                // CrashReportsFull, and up to 100 can queue instead of 10.
                if (NBug.Settings.MiniDumpType == NBug.Enums.MiniDumpType.Full)
                {
                    // virtually unlimited (file size is proportional to process memory usage)
                    NBug.Settings.MaxQueuedReports = 100;
                    Logger.Warn(LogSource, "Remote submission is disabled because FatalErrorMiniDump is \"Full\", which might result in large dump file and customer's bill shock.");
                    NBug.Settings.StoragePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrashReportsFull");
                }
                else
                {
                    // use CrashReportDestinations for small size dump
                    if (Config.Vars.CrashReportSubmissionEnabled && !string.IsNullOrEmpty(Config.Vars.CrashReportDestinations))
                    {
                        // Setup submission
                        string[] urls = Config.Vars.CrashReportDestinations.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string url in urls)
                        {
                            NBug.Settings.Destinations.Add(new NBug.Core.Submission.Web.Http() { Url = url });
                            Logger.Info(LogSource, string.Format("Destination: \"{0}\"", url));
                        }
                    }
                    else
                    {
                        Logger.Info(LogSource, string.Format("Remote submission disabled or no destination is set up: \"{0}\"", Config.Vars.CrashReportDestinations));
                    }
                }

                // OnInternalLogWritten is where a scheduled restart or reboot is actually carried
                // out.
                NBug.Settings.InternalLogWritten += (message, category) => OnInternalLogWritten(message, category);
                NBug.Settings.ProcessingException += (exception, report) => OnProcessingException(exception, report);

                // Register NBug to handle any unhandled exception
                AppDomain.CurrentDomain.UnhandledException += NBug.Handler.UnhandledException;
                Application.ThreadException += NBug.Handler.ThreadException;
            }
            
            // Clean folder if more than 14 days old
            FileCleaner.Instance.SetFolder(AppDomain.CurrentDomain.BaseDirectory + "\\CrashReports\\", "*.zip", 14);
            FileCleaner.Instance.SetFolder(AppDomain.CurrentDomain.BaseDirectory + "\\CrashReportsFull\\", "*.zip", 14);

            // Setup for process checker
            // NOTICE: using Timer class to eliminate the Thread class which is buggy under WinCE
            _processMonitorTimer = new System.Threading.Timer(ProcessMonitorTimerCallback);
            // A due time of 0 takes the first sample immediately, and the period is
            // ProcessMonitorInterval seconds (60 gives 60000 ms). An interval of 0 gives a period
            // of 0, which fires the callback only once.
            _processMonitorTimer.Change(0, Config.Vars.ProcessMonitorInterval * 1000);

            Logger.Info(LogSource, "Crash reporter finished setting up.");
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            Console.WriteLine(" ---- Application_ApplicationExit, {0}", e.ToString());
            Logger.Warn(LogSource, "---- Application_ApplicationExit");
        }

        /// <summary>
        /// Runs one sample on the caller's thread, so a memory exception propagates to the caller
        /// rather than to the timer thread.
        /// </summary>
        public static void CheckProcessHealthNow()
        {
            // useful for debug
            ProcessMonitorTimerCallback(null);
        }

        /// <summary>
        /// Logs private memory and working set on every tick. While checking is enabled, it counts
        /// ticks above the threshold, but not while a restart or reboot is already scheduled. On
        /// the 11th consecutive over-limit tick it throws ApplicationException on the timer thread,
        /// where it goes unhandled and reaches AppDomain.UnhandledException.
        /// </summary>
        private static void ProcessMonitorTimerCallback(Object state)
        {
            // Use the CurrentProcess to monitor 
            System.Diagnostics.Process hdThisProc = System.Diagnostics.Process.GetCurrentProcess();
            string log = string.Format("Memory: PrivateMem:{0:#,#}\t WorkingSet:{1:#,#}\t", 
                hdThisProc.PrivateMemorySize64, hdThisProc.WorkingSet64);
            Logger.Info(LogSource, log);

            if (!_stopCheckingMemoryUsage)
            {
                // The threshold is in megabytes: 200 gives 200 * 1024 * 1024 = 209,715,200 bytes.
                // A value of 0 or less disables the check.
                long limitInBytes = Config.Vars.MemoryUsageAlertThreshold * 1024 * 1024;
                if (limitInBytes > 0 && hdThisProc.PrivateMemorySize64 > limitInBytes 
                    && !Device.RebootIsScheduled && !Device.RestartProgramIsScheduled)
                {
                    _memUsageAlertCount++;

                    Logger.Warn(LogSource, 
                        string.Format("PrivateMemorySize64 ({0:#,#} bytes) exceeds threshold ({1:#,#} bytes), AlertCount:{2}", 
                        hdThisProc.PrivateMemorySize64, limitInBytes, _memUsageAlertCount));

                    // Greater than 10 means 11 consecutive alerts. At a 60-second interval, that
                    // spans 10 minutes of samples.
                    if (_memUsageAlertCount > 10)
                    {
                        _stopCheckingMemoryUsage = true;
                        log = string.Format("Memory usage alert count ({0}) exceeds the limit, likely a memory leak, need to restart.", _memUsageAlertCount);
                        Logger.Error(LogSource, log);
                        TrackEvent("Memory usage exceeds limit");

                        throw new ApplicationException(log);
                    }

                    
                }
                else
                {
                    _memUsageAlertCount = 0;
                }
            }

        }

        /// <summary>
        /// Mirrors NBug's internal log into Logger, with trace logged as info, and watches the text
        /// for phrases marking that report handling finished or failed. At that point a restart
        /// scheduled by RestartOnFatalError is carried out immediately, taking precedence over a
        /// scheduled reboot. Device.RestartProgram or Device.Reboot is called with no delay
        /// argument.
        /// </summary>
        private static void OnInternalLogWritten(string message, NBug.Enums.LoggerCategory category)
        {
            string s = "NBug: " + message;
            switch(category)
            {
                case NBug.Enums.LoggerCategory.NBugInfo:
                    Logger.Info(LogSource, s);
                    break;
                case NBug.Enums.LoggerCategory.NBugTrace:
                    Logger.Info(LogSource, s);
                    break;
                case NBug.Enums.LoggerCategory.NBugWarning:
                    Logger.Warn(LogSource, s);
                    break;
                case NBug.Enums.LoggerCategory.NBugError:
                    Logger.Error(LogSource, s);
                    break;
                default:
                    Logger.Info(LogSource, s);
                    break;
            }

            // Empty or null messages are still logged, but they cannot match the phrases below, so
            // handling ends here.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            if (message.Contains("Created a new report file") || message.Contains("An exception occurred") 
                || message.Contains("Bug reporting is now disabled"))
            {
                if (Device.RestartProgramIsScheduled)
                {
                    Logger.Info(LogSource, ">>> It's time to restart the program <<< ");
                    // The notice belongs to the thread that shows it, so it is updated there.
                    CrashReportMessageBox box = _crashMessageBox;
                    // IsHandleCreated guards Invoke, which needs a window handle. If the notice is
                    // not up yet, the text update is skipped and the restart still proceeds.
                    if (box != null && box.IsHandleCreated)
                    {
                        box.Invoke((MethodInvoker)delegate { box.DetailMessage = "Restarting now..."; box.Refresh(); });
                    }
                    Device.RestartProgram();
                }
                else if (Device.RebootIsScheduled)
                {
                    Logger.Info(LogSource, ">>> It's time to reboot <<< ");
                    // The notice belongs to the thread that shows it, so it is updated there.
                    CrashReportMessageBox box = _crashMessageBox;
                    if (box != null && box.IsHandleCreated)
                    {
                        box.Invoke((MethodInvoker)delegate { box.DetailMessage = "Rebooting now..."; box.Refresh(); });
                    }
                    Device.Reboot();
                }
            }
        }

        /// <summary>
        /// Runs when NBug handles a fatal exception. Unless a reboot is already scheduled, the
        /// follow-up work moves to a new thread, so the notice's modal loop does not depend on the
        /// failing thread. If that thread cannot be created, the watchdog is enabled and the device
        /// rebooted.
        /// </summary>
        private static void OnProcessingException(Exception exception, NBug.Core.Reporting.Info.Report report)
        {
            string s = string.Format("OnProcessingException: {0}", exception.ToString());
            Logger.Fatal(LogSource, s);
            TrackEvent("Fatal error");

            if (!Device.RebootIsScheduled)
            {
                // Okay, restart program if GUI is still functional
                try
                {
                    Thread t = new Thread(RestartOnFatalError);
                    t.Start(exception);
                }
                catch (Exception)
                {
                    // Reboot the device as a last resort
                    VTCDevice.WatchDog.Enable();
                    Device.Reboot();
                }
            }
        }

        /// <summary>
        /// Picks the delay, schedules the configured action if it is not already scheduled, then
        /// blocks this thread in ShowDialog while the notice is up.
        /// </summary>
        private static void RestartOnFatalError(object exception)
        {
            TrackEvent("RestartOnFatalError");
            int delay = Config.Vars.FatalErrorRebootMaxDelay;
            // The delay is clamped: a configured 5 becomes 10. With a full minidump, 120 becomes
            // 600, while 900 stays 900.
            if(delay < 10)
            {
                delay = 10; // don't go below 10 seconds
            }
            // If it's full minidump, it could take up to 10 minutes to write to file
            if (Config.Vars.FatalErrorMiniDump == NBug.Enums.MiniDumpType.Full && delay < 600)
            {
                delay = 600;
            }
            // text stays null when the matching action is already scheduled or FatalErrorAction is
            // neither value; in that case no notice is shown.
            string text = null;
            if (Config.Vars.FatalErrorAction == FatalErrorAction.RestartProgram 
                && !Device.RestartProgramIsScheduled)
            {
                Device.RestartProgram(delay);
                text = "Program will restart shortly.";
            }
            else if (Config.Vars.FatalErrorAction == FatalErrorAction.RebootDevice
                && !Device.RebootIsScheduled)
            {
                Device.Reboot(delay);
                text = "Device will reboot shortly.";
            }

            if (text != null)
            {
                _crashMessageBox = new CrashReportMessageBox();
                _crashMessageBox.TitleMessage = "Sorry, the program has just crashed.";
                _crashMessageBox.DetailMessage = string.Format("Error occurred. Generating crash report (might take up to {0} sec). {1}", delay, text);
                _crashMessageBox.ActionButtonVisible = false;
                _crashMessageBox.CompactMode = true;
                // Location (0,0), primary-screen width and a height of 30 make a strip across the
                // top. StartPosition must be Manual, or the designer's CenterScreen would override
                // Location.
                _crashMessageBox.Location = new Point();
                _crashMessageBox.Size = new Size(Screen.PrimaryScreen.Bounds.Size.Width, 30);
                _crashMessageBox.StartPosition = FormStartPosition.Manual;
                _crashMessageBox.TopMost = true;
                _crashMessageBox.ShowDialog();
            }

        }
    }
}
