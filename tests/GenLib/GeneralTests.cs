/*
 * Exercises the static helpers in General with xUnit facts. The helpers covered are date and time
 * strings in both directions, row lookup in a DataTable, hex, colour and text checks, file hashing
 * against the framework's MD5, pruning of aged folders, object dumps, deep copy, field overwrite,
 * and the code and data paths. Each fact builds its own inputs, calls General directly and
 * compares against fixed expected values. The file-based facts work under a fresh GUID-named temp
 * folder or file, so repeated runs do not collide. Sample and Stamp are inputs whose default
 * values the assertions depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using GenLib.Utils;
using Xunit;

namespace Tests.GenLib
{
    public class GeneralTests
    {
        /// <summary>
        /// The default values below are what the PrintObject, CopyFrom and OverwriteFieldValues
        /// facts compare against. The [Serializable] mark matters because CopyFrom is expected to
        /// return null for GeneralTests, which lacks it.
        /// </summary>
        [Serializable]
        public class Sample
        {
            public string Name = "Sample";
            public int Count = 10;
            /// <summary>
            /// Empty is the only field with a blank value, so PrintObject with hiding on is
            /// expected to report exactly one hidden member.
            /// </summary>
            public string Empty = "";
            public List<int> Items = new List<int> { 1 };
            /// <summary>
            /// The private field is reached only through Hidden, so Hidden reading 99 on the
            /// destination shows that OverwriteFieldValues copies private fields too.
            /// </summary>
            private int _hidden = 3;
            /// <summary>
            /// Being NonSerialized, Transient is expected to keep its own value 8 on the
            /// destination when fields are overwritten.
            /// </summary>
            [NonSerialized] public int Transient = 8;
            public int Hidden { get { return _hidden; } set { _hidden = value; } }
        }

        public class Stamp
        {
            /// <summary>
            /// The braces check that PrintObject prints a member's value as plain text rather than
            /// as a format string.
            /// </summary>
            public string Text = "{late}";
            public DateTime When = new DateTime(2020, 1, 2);
        }

        [Fact]
        public void ProgressDatesAndTimesConvertBothWays()
        {
            // Worked example: 2006-06-12 21:05:07 gives the date as yyyyMMdd "20060612", the time
            // as HHmmss "210507" and both joined as "20060612210507".
            var when = new DateTime(2006, 6, 12, 21, 5, 7);
            Assert.Equal("20060612", General.ToProgressDate(when));
            Assert.Equal("210507", General.ToProgressTime(when));
            Assert.Equal("20060612210507", General.ToProgressDateTime(when));
            // DateTime.MinValue is expected to become January 1 of the current year, not year
            // 0001.
            Assert.Equal(DateTime.Today.Year.ToString("0000") + "0101", General.ToProgressDate(DateTime.MinValue));

            Assert.Equal(when, General.FromProgressDateTime("20060612210507"));
            // Twelve characters are too short for the seconds, so only the date part is kept and
            // the time is midnight.
            Assert.Equal(new DateTime(2006, 6, 12), General.FromProgressDateTime("200606122105"));
            // An impossible month (13), a string shorter than eight characters and an empty string
            // all come back as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, General.FromProgressDateTime("20061332"));
            Assert.Equal(DateTime.MinValue, General.FromProgressDateTime("2006"));
            Assert.Equal(DateTime.MinValue, General.FromProgressDateTime(""));

            // FromProgressDate reads only the first eight characters, so the trailing time is
            // ignored; letters in the date give MinValue.
            Assert.Equal(new DateTime(2006, 6, 12), General.FromProgressDate("20060612093000"));
            Assert.Equal(DateTime.MinValue, General.FromProgressDate("2006ab12"));
            Assert.Equal(DateTime.MinValue, General.FromProgressDate("2006"));
        }

        [Fact]
        public void DataTableSearchFindsTheFirstMatchingRow()
        {
            // The table holds two rows with code "B" and one with a DBNull code, to test
            // first-match order and null handling.
            var table = new DataTable();
            table.Columns.Add("Code");
            table.Columns.Add("Name");
            table.Rows.Add("A", "first");
            table.Rows.Add("B", "second");
            table.Rows.Add("B", "third");
            table.Rows.Add(DBNull.Value, "null");

            // The first "B" row wins over the later one. A DBNull cell matches the empty string,
            // the match is case-sensitive ("b" finds nothing), and a null table gives null rather
            // than an exception.
            Assert.Equal("second", General.DataTableSearch(table, "Code", "B")["Name"]);
            Assert.Equal("null", General.DataTableSearch(table, "Code", "")["Name"]);
            Assert.Null(General.DataTableSearch(table, "Code", "b"));
            Assert.Null(General.DataTableSearch(null, "Code", "A"));
        }

        [Fact]
        public void HexAndTextChecksFollowTheirRules()
        {
            // ToHex pads to at least two lowercase digits, and -1 prints as its unsigned 32-bit
            // pattern. FromHex reads "FFFFFFFF" back as -1 and returns 0 for text that is not hex.
            Assert.Equal("05", General.ToHex(5));
            Assert.Equal("1000", General.ToHex(4096));
            Assert.Equal("ffffffff", General.ToHex(-1));
            Assert.Equal(255, General.FromHex("FF"));
            Assert.Equal(0, General.FromHex("zz"));
            Assert.Equal(-1, General.FromHex("FFFFFFFF"));
            // Rotating 0x12345678 left by 8 moves the top byte 0x12 to the bottom, giving
            // 0x34567812.
            Assert.Equal(0x34567812u, General.LeftRotate(0x12345678u, 8));

            Assert.Equal(Color.FromArgb(255, 128, 0), General.HexColor("FF8000"));
            // A leading '#' is expected to give black, so colours must be passed as six bare hex
            // digits in red, green, blue order.
            Assert.Equal(Color.Black, General.HexColor("#FF8000"));

            Assert.True(General.IsInteger("-42"));
            // 3000000000 is above Int32.MaxValue, so it is not an integer. IsDecimal accepts
            // exponent notation such as "1e3".
            Assert.False(General.IsInteger("3000000000"));
            Assert.False(General.IsInteger(""));
            Assert.False(General.IsInteger(null));
            Assert.True(General.IsDecimal("1e3"));
            Assert.False(General.IsDecimal("abc"));
            Assert.False(General.IsDecimal(""));

            // The ampersand is doubled so a WinForms label shows it literally instead of as a
            // mnemonic marker; null becomes "".
            Assert.Equal("R&&D", General.LabelText("R&D"));
            Assert.Equal("", General.LabelText(null));

            // Only http and https addresses that have a host pass; ftp, a bare scheme and
            // whitespace fail.
            Assert.True(General.IsValidUrl("https://example.com/a?b=1"));
            Assert.False(General.IsValidUrl("ftp://example.com"));
            Assert.False(General.IsValidUrl("http://"));
            Assert.False(General.IsValidUrl(" "));
        }

        [Fact]
        public void GenerateHashIsTheFilesMD5()
        {
            // One temp file name is reused, and each size overwrites the previous content.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // One and two padding blocks, the 56-byte edge, and full blocks before the rest.
            foreach (int size in new[] { 0, 3, 55, 56, 63, 64, 120, 200 })
            {
                // Seeding Random with the size makes each size's content repeatable from run to
                // run.
                var content = new byte[size];
                new Random(size).NextBytes(content);
                File.WriteAllBytes(file, content);
                // The expected hash is the framework MD5 as lowercase hex with no dashes, so
                // GenerateHash must return exactly that form.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    Assert.Equal(BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLower(), General.GenerateHash(file));
            }
        }

        [Fact]
        public void RemoveOldSubDirectoryDeletesOnlyFoldersPastTheirDays()
        {
            var parent = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var old = Directory.CreateDirectory(Path.Combine(parent, "old")).FullName;
            File.WriteAllText(Path.Combine(old, "f.jpg"), "x");
            var fresh = Directory.CreateDirectory(Path.Combine(parent, "fresh")).FullName;
            // The write time is set after the file is written, because adding a file updates the
            // folder's time. Three days and one hour back puts "old" past the 3-day limit, while
            // "fresh" keeps the current time.
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-3).AddHours(-1));

            General.RemoveOldSubDirectory(parent, 3);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(fresh));
            // An empty parent path and zero days are rejected with different exception types.
            Assert.Throws<ArgumentNullException>(() => General.RemoveOldSubDirectory("", 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => General.RemoveOldSubDirectory(parent, 0));
        }

        [Fact]
        public void PrintObjectListsPublicMembersAndHidesEmptyOnes()
        {
            // Passing true hides empty members. Integers are also shown as eight-digit hex, for
            // example 10 as 0x0000000A.
            var text = General.PrintObject(new Sample(), true);
            Assert.Contains("Name:\"Sample\"", text);
            Assert.Contains("Count:\"10\" [0x0000000A]", text);
            Assert.Contains("Hidden:\"3\"", text);
            Assert.DoesNotContain("Empty:", text);
            Assert.Contains("*** 1 fields / properties are empty and hidden ***", text);
            Assert.Contains("Empty:\"\"", General.PrintObject(new Sample(), false));
            Assert.Equal("PrintObject: item is null.", General.PrintObject(null, false));

            // Dates, braces in an element's values and a list's indexer print without errors.
            text = General.PrintObject(new { Stamps = new List<Stamp> { new Stamp() } }, false);
            // The anonymous object's list makes PrintObject walk into each element, including the
            // list's indexer, without writing an ERROR line.
            Assert.Contains("Text:\"{late}\"", text);
            Assert.Contains("When:\"" + new DateTime(2020, 1, 2) + "\"", text);
            Assert.DoesNotContain("ERROR", text);
        }

        [Fact]
        public void CopyFromMakesADeepCopy()
        {
            // Items is a reference field, so NotSame on it distinguishes a deep copy from a
            // shallow one.
            var source = new Sample { Name = "copy" };
            var copy = (Sample)General.CopyFrom(source);
            Assert.Equal("copy", copy.Name);
            Assert.NotSame(source.Items, copy.Items);
            Assert.Null(General.CopyFrom(new GeneralTests()));
            Assert.Throws<ArgumentNullException>(() => General.CopyFrom(null));
        }

        [Fact]
        public void OverwriteFieldValuesCopiesFieldsButNotNonSerialized()
        {
            // Each source value differs from Sample's defaults, so every assertion can tell
            // whether the field was copied.
            var source = new Sample { Name = "src", Hidden = 99, Transient = 1 };
            var destination = new Sample();
            General.OverwriteFieldValues(source, destination);
            Assert.Equal("src", destination.Name);
            Assert.Equal(99, destination.Hidden);
            Assert.Equal(8, destination.Transient);
            Assert.Throws<ArgumentException>(() => General.OverwriteFieldValues(source, "text"));
        }

        [Fact]
        public void DataPathIsCreatedBesideTheCode()
        {
            // Both paths end in a backslash, and the data folder is expected to exist after
            // DataPath is read.
            Assert.Equal(TestPaths.CodeDir + "\\", General.CodePath);
            Assert.Equal(General.CodePath + "data\\", General.DataPath);
            Assert.True(Directory.Exists(TestPaths.Code("data")));
        }
    }
}
