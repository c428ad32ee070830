/*
 * xUnit tests for the crash-reporting and diagnostics code. They capture App Center's failed
 * report and check the NBug settings that Setup derives from config. They also count memory checks
 * over a threshold, follow a fatal error through to the reboot, zip diagnostic files and read a
 * child process through ConsoleAutomator. Config.Vars, Crashes and NBug.Settings are static and
 * shared between tests, so each test sets what it needs and Dispose resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GenLib;
using GenLib.Configuration;
using GenLib.Utils;
using Microsoft.AppCenter.Crashes;
using Xunit;

namespace Tests.GenLib
{
    public class CrashReporterTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test, so every test starts with fresh config and no NBug
        /// destinations left by an earlier one.
        /// </summary>
        public void Dispose()
        {
            Config.Vars = new ConfigVars();
            NBug.Settings.Destinations.Clear();
        }

        [Fact]
        public void AppCenterCrashCarriesDeviceIdsAndTheDiagnosticsZip()
        {
            // The program has made its data folder by the time it crashes.
            Assert.True(Directory.Exists(General.DataPath));
            // The file's two lines come back joined by a comma in the attachment: "DEV-1\nDEV-2\n"
            // becomes "DEV-1,DEV-2".
            var deviceFile = TestPaths.Code("device.txt");
            File.WriteAllText(deviceFile, "DEV-1\nDEV-2\n");
            ErrorReport failed = null;
            // The report is taken from FailedToSendErrorReport because the crash path here always
            // ends in that event.
            EventHandler<ErrorReportEventArgs> onFailed = (sender, e) => failed = e.Report;
            Crashes.FailedToSendErrorReport += onFailed;
            try
            {
                CrashReporter.Init("app-secret");
                CrashReporter.SetUserId("driver-7");
                CrashReporter.TrackEvent("route started");
                // Calling the handler directly builds the report without throwing, so the test
                // process keeps running; the attachments come from the GetErrorAttachments
                // callback.
                Crashes.OnUnhandledException(null, new UnhandledExceptionEventArgs(new InvalidOperationException("boom"), false));
            }
            finally
            {
                // The event is static, so the handler is removed even when the test fails, or it
                // would fire in later tests.
                Crashes.FailedToSendErrorReport -= onFailed;
                File.Delete(deviceFile);
            }

            Assert.Contains("Set user id to \"driver-7\"", TestPaths.LogText());
            var attachments = failed.Attachments.ToList();
            Assert.Equal(2, attachments.Count);
            Assert.EndsWith("device.txt", attachments[0].FileName);
            // TeamViewerID is "0" when the registry holds no ClientID.
            Assert.Equal("DeviceID: \"DEV-1,DEV-2\", TeamViewerID: \"0\"", System.Text.Encoding.UTF8.GetString(attachments[0].Data));
            Assert.Equal("DiagData.zip", attachments[1].FileName);
            Assert.Equal("application/zip", attachments[1].ContentType);
            using (var zip = new ZipArchive(new MemoryStream(attachments[1].Data)))
            {
                Assert.Contains(zip.Entries, e => e.Name == "device.txt");
            }
        }

        [Fact]
        public void SetupAppliesTheNBugSettingsFromConfig()
        {
            // The two URLs, separated by CR LF, should become two Http destinations in that order.
            Config.Vars.CrashReportSubmissionEnabled = true;
            Config.Vars.CrashReportDestinations = "http://127.0.0.1:9/a\r\nhttp://127.0.0.1:9/b";
            CrashReporter.Setup();
            Assert.Equal(new[] { "http://127.0.0.1:9/a", "http://127.0.0.1:9/b" }, NBug.Settings.Destinations.Select(d => d.Url));
            Assert.Equal("CrashReports", Path.GetFileName(NBug.Settings.StoragePath));
            Assert.Equal(10, NBug.Settings.MaxQueuedReports);
            Assert.Equal(NBug.Enums.UIMode.None, NBug.Settings.UIMode);

            // Destinations is cleared so that the next assertion sees only what the second Setup
            // adds.
            NBug.Settings.Destinations.Clear();
            Config.Vars.FatalErrorMiniDump = NBug.Enums.MiniDumpType.Full;
            // With full mini dumps and Setup(true, null), the expected result is no destinations,
            // a CrashReportsFull folder and up to 100 reports.
            CrashReporter.Setup(true, null);
            Assert.Empty(NBug.Settings.Destinations);
            Assert.Equal("CrashReportsFull", Path.GetFileName(NBug.Settings.StoragePath));
            Assert.Equal(100, NBug.Settings.MaxQueuedReports);
        }

        [Fact]
        public void MemoryCheckThrowsAfterElevenChecksOverTheThreshold()
        {
            // An earlier Setup's monitor timer checks once at once; let that pass first.
            Thread.Sleep(500);
            Config.Vars.MemoryUsageAlertThreshold = 1;
            // Ten checks over a threshold of 1 do not throw yet.
            for (int i = 0; i < 10; i++) CrashReporter.CheckProcessHealthNow();
            Config.Vars.MemoryUsageAlertThreshold = 2000;
            // This check is under the threshold and must reset the count; without the reset, the
            // first check of the next loop would be the eleventh and would throw.
            CrashReporter.CheckProcessHealthNow();

            Config.Vars.MemoryUsageAlertThreshold = 1;
            for (int i = 0; i < 10; i++) CrashReporter.CheckProcessHealthNow();
            // The eleventh check over the threshold in a row throws ApplicationException.
            Assert.Throws<ApplicationException>(() => CrashReporter.CheckProcessHealthNow());
            // The call after the throw does not throw, so the count starts again after an alert.
            CrashReporter.CheckProcessHealthNow();
        }

        [Fact]
        public void FatalErrorSchedulesTheRebootShowsTheNoticeAndReboots()
        {
            // With a reboot action and a 10 s maximum delay, the log is expected to say "Reboot in
            // 10 s."
            Config.Vars.FatalErrorAction = FatalErrorAction.RebootDevice;
            Config.Vars.FatalErrorRebootMaxDelay = 10;
            // Each Setup adds its NBug handlers again; start from none so one notice stands.
            foreach (var name in new[] { "InternalLogWritten", "ProcessingException" })
                typeof(NBug.Settings).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            CrashReporter.Setup(true, null);
            // The folder is removed so that the Single check below counts only this test's report.
            if (Directory.Exists(NBug.Settings.StoragePath)) Directory.Delete(NBug.Settings.StoragePath, true);
            // Remembers the log length so that log() returns only lines written during this test.
            int logStart = TestPaths.LogText().Length;
            Func<string> log = () => TestPaths.LogText().Substring(logStart);
            Func<CrashReportMessageBox> notice = () => Application.OpenForms.OfType<CrashReportMessageBox>().FirstOrDefault();
            try
            {
                // Runs the NBug path synchronously, so the zip file exists as soon as the call
                // returns.
                NBug.Handler.UnhandledException(null, new UnhandledExceptionEventArgs(new InvalidOperationException("fatal"), true));

                Assert.Single(Directory.GetFiles(NBug.Settings.StoragePath, "Exception_*.zip"));
                // Wait.For polls until the notice form is open and visible.
                Assert.True(Wait.For(() => notice() != null && notice().Visible));
                Assert.True(Device.RebootIsScheduled);
                Assert.Contains("Reboot in 10 s.", log());
                // The reboot runs when the report is written, if it was scheduled by then, or when
                // the 10 s delay ends.
                Assert.True(Wait.For(() => log().Contains("Reboot failed:"), 15000));
                var box = notice();
                // The form is closed through Invoke, on the thread that owns it.
                box.Invoke((Action)box.Close);
                Assert.True(Wait.For(() => notice() == null));
            }
            finally
            {
                // Clears the scheduled flag so later tests do not see a pending reboot.
                typeof(Device).GetProperty("RebootIsScheduled").SetValue(null, false);
            }
        }

        [Fact]
        public void TestCrashThrows()
        {
            // TestCrash is expected to throw ApplicationException on purpose.
            Assert.Throws<ApplicationException>(() => CrashReporter.TestCrash());
        }

        [Fact]
        public async Task DiagnoDataSenderZipsMatchingFilesAndReportsTheSendError()
        {
            // A unique temporary folder keeps the files apart from other runs.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.log"), "b");
            File.WriteAllText(Path.Combine(dir, "old.txt"), "c");
            // old.txt is dated ten days back; the zip below keeps only a.txt, so old.txt is left
            // out by age and b.log by the pattern.
            File.SetLastWriteTime(Path.Combine(dir, "old.txt"), DateTime.Now.AddDays(-10));
            var sender = new DiagnoDataSender { Subject = "test", Description = "none" };
            sender.AddAttachments(dir, "*.txt", 5);
            // An empty folder argument must throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => sender.AddAttachments("", "*"));

            using (var zip = ZipFile.OpenRead(sender.PutAllAttachemntsInZip()))
            {
                // Entries with an empty Name are folder entries, so they are dropped before the
                // names are compared.
                var names = zip.Entries.Select(e => e.Name).Where(n => n != "").ToList();
                Assert.Equal(new[] { "a.txt" }, names);
            }

            var statuses = new List<StatusMessageType>();
            sender.StatusUpdated += (s, e) => statuses.Add(e.Type);
            // Sending fails in the test setup, so the last status must be Error, LastError must
            // describe it and InProgress must be false again.
            await sender.SendAsync();
            Assert.Equal(StatusMessageType.Error, statuses.Last());
            Assert.StartsWith("Error occurred:", sender.LastError);
            Assert.False(sender.InProgress);
        }

        [Fact]
        public void ConsoleAutomatorReadsAChildProcessUntilStoppedAndAgainWhenRestarted()
        {
            // cat echoes its standard input to its standard output, so each written line comes
            // back to be read; it must be on the PATH.
            var info = new ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var automator = new ConsoleAutomator(process.StandardInput, process.StandardOutput);
                var read = new System.Text.StringBuilder();
                int stopped = 0;
                // The event is raised on another thread, so the builder is locked on both sides.
                automator.StandardInputRead += (s, e) => { lock (read) read.Append(e.Input); };
                automator.AutomationStopped += (s, e) => stopped++;
                automator.StartAutomate();

                automator.StandardInput.WriteLine("hello");
                automator.StandardInput.Flush();
                Assert.True(Wait.For(() => { lock (read) return read.ToString() == "hello\n"; }));

                // Started again at once, the read begun before the stop carries on.
                automator.StopAutomation();
                automator.StartAutomate();
                automator.StandardInput.WriteLine("again");
                automator.StandardInput.Flush();
                Assert.True(Wait.For(() => { lock (read) return read.ToString() == "hello\nagain\n"; }));

                automator.StopAutomation();
                // Each StopAutomation raises AutomationStopped once, giving 2 after two stops.
                Assert.Equal(2, stopped);
                // After the stop, cat still echoes "more", but nothing reads it, so the text and
                // the stop count stay unchanged.
                automator.StandardInput.WriteLine("more");
                // Closing standard input ends cat, so WaitForExit returns.
                automator.StandardInput.Close();
                Thread.Sleep(300);
                Assert.Equal("hello\nagain\n", read.ToString());
                Assert.Equal(2, stopped);
                process.WaitForExit();
            }
        }
    }
}
