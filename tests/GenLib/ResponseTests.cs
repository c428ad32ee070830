/*
 * Runs the server-response handlers against a local FileServer. rsClock applies a server time,
 * rsUpgrade downloads the listed files and reloads the config, and piDownload saves a file with
 * progress or turns a server's error page into a message. Each test gets a new server and temp
 * folder. Dispose stops the server and resets the static platform to Win32, because one test
 * switches it to WCE. The handlers report through ref error strings and the shared log, which the
 * assertions read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GenLib;
using GenLib.Forms;
using GenLib.PIForms;
using GenLib.Responses;
using GenLib.Threads;
using GenLib.Utils;
using Xunit;

namespace Tests.GenLib
{
    public class ResponseTests : IDisposable
    {
        readonly FileServer _server = new FileServer();
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ResponseTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _server.Dispose();
            global::GenLib.Environment.Platform = global::GenLib.Environment.PlatformEnum.Win32;
        }

        /// <summary>
        /// Bytes count 0, 1, 2 and so on, wrapping at 256, so downloaded files can be compared byte
        /// for byte.
        /// </summary>
        static byte[] Body(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void ClockResponseReachesTheHostClockAndIsMarkedProcessed()
        {
            // The test process cannot set the system clock, so the log is expected to hold the
            // SetSystemTime failure. Response 41 is still logged as processed.
            rsClock.Process(new QResponse(41, new XmlLib("<out ok=\"yes\" SvrDT=\"20261214103000\"/>")));
            var log = TestPaths.LogText();
            Assert.Contains("[Unable to set date/time to server date/time]", log);
            Assert.Contains("] SetSystemTime", log);
            Assert.Contains("Response 41 processed.", log);

            // Letters in the date make parsing throw a format error, whose message is logged; the
            // response still counts as processed.
            rsClock.Process(new QResponse(42, new XmlLib("<out ok=\"yes\" SvrDT=\"2026AB14103000\"/>")));
            log = TestPaths.LogText();
            Assert.Contains("Response 42 processed.", log);
            Assert.Contains("[Unable to set date/time to server date/time] Input string was not in a correct format.", log);
        }

        [Fact]
        public void UpgradeDownloadsEveryListedFileAndReloadsTheConfig()
        {
            _server.Add("/sync/a.bin", "application/octet-stream", Body(5000));
            _server.Add("/other/b.bin", "application/octet-stream", Body(300));
            // ServerSyncUrl is static and is set by each test that needs it.
            tQueue.ServerSyncUrl = _server.Url("/sync/sync.aspx");
            string a = Path.Combine(_dir, "a.bin"), b = Path.Combine(_dir, "b.bin");
            int loads = 0;
            Config.OnLoadDelegate onLoad = () => loads++;
            Config.OnLoad += onLoad;
            try
            {
                // Traced here: nlist holds display names, flist holds the target paths and dlist
                // holds the sources. The bare name "a.bin" is expected to resolve beside the sync
                // page, as /sync/a.bin, while the full URL for b.bin is used as given.
                // ReloadConfig="True" should raise OnLoad once.
                var xml = string.Format("<out ok=\"yes\" cab=\"2.0\" ReloadConfig=\"True\" nlist=\"A,B\" flist=\"{0},{1}\" dlist=\"a.bin,{2}\"/>", a, b, _server.Url("/other/b.bin"));
                string error = "";
                bool restart = false;
                Assert.True(rsUpgrade.Process(new QResponse(1, new XmlLib(xml)), ref error, ref restart));
                Assert.Equal("", error);
                Assert.False(restart);
            }
            finally
            {
                // Unhooking in finally keeps a failed assertion from leaving the handler attached
                // to the static event.
                Config.OnLoad -= onLoad;
            }
            Assert.Equal(Body(5000), File.ReadAllBytes(a));
            Assert.Equal(Body(300), File.ReadAllBytes(b));
            Assert.Equal(1, loads);
        }

        [Fact]
        public void UpgradeRefusesEmptyDetailsAndNamesAFailedFile()
        {
            tQueue.ServerSyncUrl = _server.Url("/sync/sync.aspx");
            string error = "";
            bool restart = false;
            // Without the name, file and download lists there is nothing to fetch, and a fixed
            // message is returned.
            Assert.False(rsUpgrade.Process(new QResponse(2, new XmlLib("<out ok=\"yes\" cab=\"2.0\"/>")), ref error, ref restart));
            Assert.Equal("Upgrade details are empty, unable to upgrade", error);

            error = "";
            // missing.bin is not served, so the error is expected to end with the failing item's
            // name from nlist, in parentheses.
            var xml = string.Format("<out ok=\"yes\" nlist=\"Missing\" flist=\"{0}\" dlist=\"missing.bin\"/>", Path.Combine(_dir, "m.bin"));
            Assert.False(rsUpgrade.Process(new QResponse(3, new XmlLib(xml)), ref error, ref restart));
            Assert.EndsWith(" (Missing)", error);
        }

        [Fact]
        public void DownloadSavesTheFileWithProgressAndShowsTheWceForm()
        {
            // On WCE the download shows an fWCEDownload form, which is captured below.
            global::GenLib.Environment.Platform = global::GenLib.Environment.PlatformEnum.WCE;
            _server.Add("/f.bin", "application/octet-stream", Body(20000));
            var progress = new List<int>();
            fWCEDownload shown = null;
            piDownload.UpdateProgressDelegate onProgress = p =>
            {
                progress.Add(p);
                // The form is looked up during a progress callback, while it is still visible.
                shown = System.Windows.Forms.Application.OpenForms.OfType<fWCEDownload>().FirstOrDefault(f => f.Visible);
            };
            piDownload.UpdateProgress += onProgress;
            string error = "";
            var file = Path.Combine(_dir, "f.bin");
            try
            {
                Assert.True(piDownload.DownloadFile("Upgrade", "F", _server.Url("/f.bin"), file, ref error));
            }
            finally
            {
                piDownload.UpdateProgress -= onProgress;
            }
            Assert.Equal(Body(20000), File.ReadAllBytes(file));
            // For the 20000-byte body, more than one progress report is expected, and the last one
            // is 10.
            Assert.Equal(10, progress.Last());
            Assert.True(progress.Count > 1);
            // The form's title comes from the first argument, and the form is hidden once the
            // download finishes.
            Assert.Equal("Upgrade", shown.Text);
            Assert.False(shown.Visible);
        }

        [Fact]
        public void DownloadReturnsTheServersErrorTextAndClosesTheAnswer()
        {
            // A body that starts with "ERROR:" gives back the text after that prefix. Any other
            // page gives a generic message.
            _server.Add("/e", "text/html", Encoding.ASCII.GetBytes("ERROR:No such file"));
            _server.Add("/page", "text/html", Encoding.ASCII.GetBytes("<html></html>"));
            string error = "";
            Assert.False(piDownload.DownloadFile("Upgrade", "E", _server.Url("/e"), Path.Combine(_dir, "e"), ref error));
            Assert.Equal("No such file", error);
            error = "";
            Assert.False(piDownload.DownloadFile("Upgrade", "P", _server.Url("/page"), Path.Combine(_dir, "p"), ref error));
            Assert.Equal("Unable to download upgrade", error);

            // Both error answers were closed, so the next download from this server goes through.
            _server.Add("/g.bin", "application/octet-stream", Body(100));
            error = "";
            // Passing error as the assertion message shows the reason if this download fails.
            Assert.True(piDownload.DownloadFile("Upgrade", "G", _server.Url("/g.bin"), Path.Combine(_dir, "g.bin"), ref error), error);
        }
    }
}
