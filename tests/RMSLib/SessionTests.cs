/*
 * Checks aSession's login state and how it is kept in session files under General.DataPath. Login
 * fills the session from a login table and server replies. SaveSession writes the main file and
 * its schema on a background worker, which the helpers wait on through reflection before any file
 * is read. Restore rebuilds the stop and bin tables from the main file or its backup, and Clear
 * empties the session, removing the files only when asked. Each test starts and ends with
 * Clear(true) and an empty static list, so no state or file passes from one test to another.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using GenLib.Threads;
using GenLib.Utils;
using RMSLib.App;
using RMSLib.AppData;
using Xunit;

namespace Tests.RMSLib
{
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Main session file; _xsd is its schema and _bak the copy of the previous main file.
        /// </summary>
        readonly string _xml = General.DataPath + "session.xml.txt";
        readonly string _xsd = General.DataPath + "session.xsd.txt";
        readonly string _bak = General.DataPath + "session.bak.xml.txt";

        public SessionTests()
        {
            aSession.Clear(true);
            dStaticList.DataTable.Clear();
        }

        public void Dispose()
        {
            aSession.Clear(true);
            dStaticList.DataTable.Clear();
        }

        /// <summary>
        /// SaveSession returns at once while the write finishes on a background worker, so files
        /// are read only once that worker is idle.
        /// </summary>
        static void SaveAndWait(bool writeSchema)
        {
            Assert.True(aSession.SaveSession(writeSchema));
            WaitSaved();
        }

        static void WaitSaved()
        {
            // The worker is a private static field, read by reflection.
            var worker = (BackgroundWorker)typeof(aSession).GetField("_saveSessionWorker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(Wait.For(() => !worker.IsBusy));
        }

        static void Login(string routeNumber)
        {
            // CRC and QSize must stay out of the saved session, while DrvId is kept as the driver
            // ID.
            var login = new Hashtable { { "DrvId", "D7" }, { "CRC", "99" }, { "QSize", "3" } };
            // The login reply supplies the session key and truck number; the route reply supplies
            // the route number, route date and truck-not-empty flag.
            aSession.StoreLoginDetail(login, new XmlLib("<out ok=\"yes\" SKey=\"K1\" VehNo=\"T9\"/>"));
            aSession.StoreRouteDetail(new XmlLib("<out al=\"all\" id=\"5\" RteNo=\"" + routeNumber + "\" RteDt=\"20261214\" TrNotEmp=\"yes\"/>"));
        }

        static DataRow AddStop(string jobNumber, bool createdByDevice, string serviceType)
        {
            var row = AppVars.dataStops.DataTable.Rows.Add();
            row[dStops.Fields.JobNumber.ToString()] = jobNumber;
            row[dStops.Fields.CreatedByDevice.ToString()] = createdByDevice;
            row[dStops.Fields.ServiceType.ToString()] = serviceType;
            row[dStops.Fields.ContainerType.ToString()] = serviceType + "-bin";
            row[dStops.Fields.ContainerDesc.ToString()] = serviceType + " 240L";
            return row;
        }

        [Fact]
        public void LoginAndRouteDetailsAreStoredWithoutTransportValues()
        {
            // Only log text written after this point is searched, so earlier entries holding K1 do
            // not count.
            int logStart = TestPaths.LogText().Length;
            Login("R12");
            Assert.DoesNotContain("K1", TestPaths.LogText().Substring(logStart));
            Assert.True(aSession.HasLoggedIn);
            Assert.Equal("K1", aSession.SessionKey);
            Assert.Equal("D7", aSession.DriverID);
            Assert.Equal("T9", aSession.TruckNumber);
            Assert.Equal("R12", aSession.RouteNumber);
            Assert.Equal(new DateTime(2026, 12, 14), aSession.RouteDate);
            Assert.True(aSession.TruckNotEmpty);

            SaveAndWait(true);
            var saved = File.ReadAllText(_xml);
            // Transport fields from the login table and the replies are left out of the saved
            // session, while route fields such as RteNo are written.
            foreach (var skipped in new[] { "CRC", "QSize", "ok", "al", "id" })
                Assert.DoesNotContain("<varname>" + skipped + "</varname>", saved);
            Assert.Contains("<varname>RteNo</varname>", saved);

            // SetQueue hands the session key to tQueue; with true, tQueue also ends up with
            // IgnoreServerResponse set.
            aSession.SetQueue(true);
            Assert.Equal("K1", tQueue.SessionKey);
            Assert.True(tQueue.IgnoreServerResponse);
        }

        [Fact]
        public void SaveKeepsTheLastFileAsBackupAndStoreVersionRotates()
        {
            // Saving before any login reports failure.
            Assert.False(aSession.SaveSession());
            Login("R1");
            SaveAndWait(true);
            Assert.True(File.Exists(_xml));
            Assert.True(File.Exists(_xsd));
            // The first save has no earlier main file to keep, so no backup exists yet.
            Assert.False(File.Exists(_bak));

            Login("R2");
            SaveAndWait(false);
            // The second save moved the R1 file to the backup before writing R2.
            Assert.Contains(">R1<", File.ReadAllText(_bak));
            Assert.Contains(">R2<", File.ReadAllText(_xml));

            for (int n = 1; n <= 3; n++)
                File.WriteAllText(General.DataPath + "session." + n.ToString("000") + ".xml.txt", n.ToString());
            aSession.StoreVersion();
            WaitSaved();
            // StoreVersion shifts the numbered copies up: the current session becomes 001, old 001
            // becomes 002, old 002 becomes 003, and old 003 is dropped rather than moved to 004.
            Assert.Contains(">R2<", File.ReadAllText(General.DataPath + "session.001.xml.txt"));
            Assert.Equal("2", File.ReadAllText(General.DataPath + "session.003.xml.txt"));
            Assert.Equal("1", File.ReadAllText(General.DataPath + "session.002.xml.txt"));
            Assert.False(File.Exists(General.DataPath + "session.004.xml.txt"));
        }

        [Fact]
        public void RestoreReadsTheMainFileOrTheBackupAndResetsBinsOnBoard()
        {
            Login("R3");
            // The job number counter starts at 100000001 after login and is saved with the
            // session, so after Restore the next number is 100000002.
            Assert.Equal(100000001, aSession.GetNextJobNumber());
            AddStop("J1", false, "GW");
            AppVars.dataBins.DataTable.Rows.Add("B1", "Depot", true);
            AppVars.dataBins.DataTable.Rows.Add("B2", "12 Main St", false);
            typeof(aSession).GetProperty("WastedgePassword").SetValue(null, "pw-9");
            SaveAndWait(true);
            // The password is saved but not as plain text, yet Restore gives it back below.
            Assert.DoesNotContain("pw-9", File.ReadAllText(_xml));
            int changed = 0;
            aEvents.OnListsChangedDelegate onChanged = () => changed++;
            aEvents.OnListsChanged += onChanged;
            try
            {
                // Clear(false) empties the session but keeps the files for Restore.
                aSession.Clear(false);
                Assert.Equal("", aSession.RouteNumber);
                Assert.True(aSession.Restore());
                Assert.Equal("R3", aSession.RouteNumber);
                Assert.Equal("J1", new dStopsRow(AppVars.dataStops.DataTable.Rows[0]).JobNumber);
                // B1, added with its third column true, comes back with an empty Location, while
                // B2 keeps its address.
                Assert.Equal("", AppVars.dataBins.DataTable.Rows[0]["Location"]);
                Assert.Equal("12 Main St", AppVars.dataBins.DataTable.Rows[1]["Location"]);
                Assert.Equal(100000002, aSession.GetNextJobNumber());
                Assert.Equal("pw-9", aSession.WastedgePassword);

                // A save that failed midway left half a main file beside the backup.
                File.Move(_xml, _bak);
                var text = File.ReadAllText(_bak);
                File.WriteAllText(_xml, text.Substring(0, text.Length / 2));
                aSession.Clear(false);
                // Restore falls back to the backup when the main file cannot be read.
                Assert.True(aSession.Restore());
                Assert.Equal("R3", aSession.RouteNumber);
                Assert.Single(AppVars.dataStops.DataTable.Rows);
                // OnListsChanged fired once for each successful restore.
                Assert.Equal(2, changed);

                File.Delete(_xsd);
                // Without the schema file the session cannot be restored.
                Assert.False(aSession.CanRestore);
                Assert.False(aSession.Restore());
            }
            finally
            {
                aEvents.OnListsChanged -= onChanged;
            }
        }

        [Fact]
        public void ClearResetsTheSessionAndDeletesFilesOnlyOnRequest()
        {
            int cleared = 0;
            aSession.OnClearDelegate onClear = () => cleared++;
            aSession.OnClear += onClear;
            try
            {
                Login("R4");
                AddStop("J1", false, "GW");
                SaveAndWait(true);

                aSession.Clear(false);
                // Login state and stops are cleared, while CanRestore shows the files are still
                // there.
                Assert.False(aSession.HasLoggedIn);
                Assert.Equal(0, AppVars.dataStops.DataTable.Rows.Count);
                Assert.True(aSession.CanRestore);

                aSession.Clear(true);
                Assert.False(aSession.CanRestore);
                Assert.False(File.Exists(_xml) || File.Exists(_xsd));
                // OnClear was raised by both calls.
                Assert.Equal(2, cleared);
            }
            finally
            {
                aSession.OnClear -= onClear;
            }
        }

        [Fact]
        public void DefaultServiceInfoComesFromTheFirstServerJobOrTheStaticList()
        {
            dStaticList.DataTable.Rows.Add("Other", "X");
            dStaticList.DataTable.Rows.Add("EPServiceType", "EP1");
            var added = new dStopsRow(AddStop("100000001", true, ""));
            // With no server job in the table, the device-created row takes its service type from
            // the EPServiceType entry of the static list and gets no container type.
            aSession.ApplyDefaultServiceInfo(added);
            Assert.Equal("EP1", added.ServiceType);
            Assert.Equal("", added.ContainerType);

            AddStop("J1", false, "GW");
            AddStop("J2", false, "RC");
            // Once server jobs exist, the first one, J1, supplies the service type, container type
            // and description; J2 is not used.
            aSession.ApplyDefaultServiceInfo(added);
            Assert.Equal("GW", added.ServiceType);
            Assert.Equal("GW-bin", added.ContainerType);
            Assert.Equal("GW 240L", added.ContainerDesc);
        }
    }
}
