/*
 * Exercises the GenLib.Utils helpers, each against a real resource where one is involved.
 * FileCleaner deletes aged files in temporary folders when Windows Forms raises Idle.
 * AutoRunScript runs executable shell scripts placed in the code folder. ImageHelper writes a JPEG
 * that is read back. EncryptionManagement, FixedSizeBuffer, HexTextFormatter and the ImageHelper
 * size methods are checked against worked values, and NewTempDir gives each test its own folder so
 * files from other runs cannot interfere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GenLib.Utils;
using Xunit;

namespace Tests.GenLib
{
    public class UtilsTests
    {
        /// <summary>
        /// Builds a fresh folder under the system temp path; a Guid in "N" format is 32 hex digits
        /// with no hyphens, so the name is unique and valid in a path.
        /// </summary>
        static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "genlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FileCleanerRemovesOnlyOldMatchingFilesOnIdle()
        {
            var dir = NewTempDir();
            var old = Path.Combine(dir, "old.log");
            var fresh = Path.Combine(dir, "fresh.log");
            var other = Path.Combine(dir, "old.txt");
            foreach (var f in new[] { old, fresh, other }) File.WriteAllText(f, "x");
            // Ten days back puts old.log and old.txt past the limit of 5 passed to SetFolder
            // below, while fresh.log, just written, stays within it.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(other, DateTime.Now.AddDays(-10));

            // In each of two folders an old file that cannot be deleted (immutable) stands beside
            // one that can; the others are still removed, whichever comes first.
            var dir2 = NewTempDir();
            var stuck = new[] { Path.Combine(dir, "stuck.log"), Path.Combine(dir2, "stuck.log") };
            var old2 = Path.Combine(dir2, "old.log");
            foreach (var f in new[] { old2, stuck[0], stuck[1] }) File.WriteAllText(f, "x");
            foreach (var f in new[] { old2, stuck[0], stuck[1] }) File.SetLastWriteTime(f, DateTime.Now.AddDays(-10));
            // chattr +i sets the Linux immutable attribute, so deleting these files fails even for
            // a privileged user.
            Process.Start("chattr", "+i '" + stuck[0] + "' '" + stuck[1] + "'").WaitForExit();

            // Only *.log files are candidates, so old.txt must survive despite its age.
            FileCleaner.Instance.SetFolder(dir, "*.log", 5);
            FileCleaner.Instance.SetFolder(dir2, "*.log", 5);
            // A crash notice of another test may have raised Idle on its own thread: the cleaner
            // then waits ten minutes, and its worker reports completion to that ended thread.
            typeof(FileCleaner).GetField("m_lastClearUp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(FileCleaner.Instance, DateTime.MinValue);
            typeof(FileCleaner).GetField("m_worker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(FileCleaner.Instance, null);
            Application.RaiseIdle(EventArgs.Empty);

            try
            {
                // The removal finishes off the calling thread, hence the polling; both folders
                // must lose their deletable old file despite the stuck one beside it.
                Assert.True(Wait.For(() => !File.Exists(old) && !File.Exists(old2)));
                Assert.True(File.Exists(fresh));
                Assert.True(File.Exists(other));
            }
            finally
            {
                // Clearing the immutable flag in finally lets the temp files be removed later even
                // when an assertion fails.
                Process.Start("chattr", "-i '" + stuck[0] + "' '" + stuck[1] + "'").WaitForExit();
            }
        }

        [Fact]
        public void AutoRunScriptRunsOnceScriptOnceAndEverytimeScriptEachTime()
        {
            var once = TestPaths.Code("RunOnce.bat");
            var every = TestPaths.Code("RunEverytime.bat");
            var onceOut = TestPaths.Code("once.out");
            var everyOut = TestPaths.Code("every.out");
            File.Delete(onceOut);
            File.Delete(everyOut);
            // The .bat names are kept but the contents are sh scripts, marked executable below so
            // they can be started directly on this platform; each appends one line to its own
            // output file.
            File.WriteAllText(once, "#!/bin/sh\necho once >> '" + onceOut + "'\n");
            File.WriteAllText(every, "#!/bin/sh\necho every >> '" + everyOut + "'\n");
            Process.Start("chmod", "+x '" + once + "' '" + every + "'").WaitForExit();
            // Counts archived copies left by earlier runs, so the check below sees exactly one new
            // one.
            var doneBefore = Directory.Exists("RunOnce.Done") ? Directory.GetFiles("RunOnce.Done").Length : 0;

            AutoRunScript.RunScripts();
            Assert.Equal(new[] { "once" }, File.ReadAllLines(onceOut));
            // After it runs, RunOnce.bat leaves the code folder and is archived in RunOnce.Done
            // under a name matching RunOnce.bat_*.bat.
            Assert.False(File.Exists(once));
            Assert.Equal(doneBefore + 1, Directory.GetFiles("RunOnce.Done", "RunOnce.bat_*.bat").Length);

            Thread.Sleep(1100);
            AutoRunScript.RunScripts();
            // The result is not asserted; the equality checks below report any shortfall, and
            // waiting for two lines keeps them from reading a partly written file.
            Wait.For(() => File.Exists(everyOut) && File.ReadAllLines(everyOut).Length == 2);
            Assert.Equal(new[] { "every", "every" }, File.ReadAllLines(everyOut));
            // The once script does not run on the second call, so its output still has one line.
            Assert.Equal(new[] { "once" }, File.ReadAllLines(onceOut));
            // Removes the every-time script so later calls to RunScripts do not execute it.
            File.Delete(every);
        }

        [Fact]
        public void EncryptionRoundTripsAndHandlesEmptyInput()
        {
            // Round-trips text with a space and a non-ASCII letter; the Base64 result must differ
            // from the input.
            var secret = EncryptionManagement.EncryptToBase64("pa55 wörd");
            Assert.NotEqual("pa55 wörd", secret);
            Assert.Equal("pa55 wörd", EncryptionManagement.DecryptFromBase64(secret));
            // Empty input decrypts to an empty string, while null input to EncryptToBase64 throws.
            Assert.Equal("", EncryptionManagement.DecryptFromBase64(""));
            Assert.Throws<ArgumentNullException>(() => EncryptionManagement.EncryptToBase64(null));
        }

        [Fact]
        public void FixedSizeBufferOverwritesTheEarliestData()
        {
            // Capacity 4. Append returns how many earlier items were overwritten: 3 into an empty
            // buffer drops none; 2 more make 5, so one item, the value 1, is dropped, leaving
            // 2,3,4,5.
            var buffer = new FixedSizeBuffer<byte>(4);
            Assert.Equal(0, buffer.Append(new byte[] { 1, 2, 3 }, 3));
            Assert.Equal(1, buffer.Append(new byte[] { 4, 5 }, 2));
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, buffer.Data.Take(buffer.Length));

            // Five new items exceed the capacity: all 4 held items are dropped, which is the
            // returned count, and the first new item, 6, is lost too, leaving 7,8,9,10.
            Assert.Equal(4, buffer.Append(new byte[] { 6, 7, 8, 9, 10 }, 5));
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, buffer.Data.Take(buffer.Length));

            // Remove takes items from the front: removing 3 of 7,8,9,10 leaves 10; a negative
            // count throws.
            buffer.Remove(3);
            Assert.Equal(new byte[] { 10 }, buffer.Data.Take(buffer.Length));
            Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Remove(-1));
        }

        [Fact]
        public void HexTextFormatterWritesFullAndPartialLines()
        {
            var formatter = new HexTextFormatter();
            // 18 ASCII bytes plus CR LF make 20 bytes: one full 16-byte row and a second row of 4
            // starting at offset 0x10.
            formatter.AppendData(System.Text.Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQR"));
            formatter.AppendData(new byte[] { 0x0D, 0x0A });

            var lines = formatter.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.StartsWith("Offset(h) 00 01", lines[0]);
            Assert.Equal(formatter.LineWidth, lines[1].Length);
            Assert.Equal("00000000  41 42 43 44 45 46 47 48 49 4A 4B 4C 4D 4E 4F 50   ABCDEFGHIJKLMNOP", lines[2]);
            Assert.StartsWith("00000010  51 52 0D 0A ", lines[3]);
            // The text column starts at character 60 (10 for the offset and gap, 48 for 16 hex
            // cells, 2 spaces), and CR and LF show as dots.
            Assert.Equal("QR..", lines[3].Substring(60).TrimEnd());
            // Four elements after splitting means no newline follows the last row.
            Assert.Equal(4, lines.Length);
            Assert.Equal(20, formatter.TotalDataLength);
        }

        [Fact]
        public void ImageHelperFitsFillsAndSavesJpeg()
        {
            // Fit scales the longer side down to 50, so 200x100 becomes 50x25, but it does not
            // enlarge a smaller image: 20x10 stays as it is.
            Assert.Equal(new Size(50, 25), ImageHelper.GetAspectFitSize(new Size(200, 100), 50));
            Assert.Equal(new Size(20, 10), ImageHelper.GetAspectFitSize(new Size(20, 10), 50));
            // Fitting 100x200 into 80x40 uses the smaller factor, min(0.8, 0.2) = 0.2, giving
            // 20x40.
            Assert.Equal(new Size(20, 40), ImageHelper.GetAspectFitSize(new Size(100, 200), new Size(80, 40)));
            // Fill scales the shorter side to 50 (20x10 by 5 gives 100x50), and into a box it uses
            // the larger factor: 10x20 into 40x40 by max(4, 2) = 4 gives 40x80.
            Assert.Equal(new Size(100, 50), ImageHelper.GetAspectFillSize(new Size(20, 10), 50));
            Assert.Equal(new Size(40, 80), ImageHelper.GetAspectFillSize(new Size(10, 20), new Size(40, 40)));

            var file = Path.Combine(NewTempDir(), "pic.jpg");
            using (var bmp = new Bitmap(8, 6))
            {
                // A quality of 150 still yields a file that reads back as a JPEG at the bitmap's
                // 8x6 size.
                ImageHelper.SaveJpeg(bmp, file, 150);
            }
            using (var img = Image.FromFile(file))
            {
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
                Assert.Equal(new Size(8, 6), img.Size);
            }
            Assert.Throws<ArgumentNullException>(() => ImageHelper.SaveJpeg(null, file, 50));
        }
    }
}
