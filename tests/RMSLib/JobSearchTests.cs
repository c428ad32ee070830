/*
 * Places jobs in the shared AppVars.dataStops table at small offsets from a fixed point and checks
 * which job each ClosestJobSearcher variant picks. The plain searcher takes the nearest open job
 * within the threshold box, the angle variant favours the driver's left for a given heading, and
 * the polygon variant ranks only jobs inside its polygon. The last test checks that ResJobList
 * filters and sorts the table's default view by AppType and ModMin, and refilters when
 * Config.LoadConfig reads a new config.xml. The table is static, so it is cleared around each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using GenLib;
using RMSLib.App;
using RMSLib.AppData;
using Xunit;

namespace Tests.RMSLib
{
    public class JobSearchTests : IDisposable
    {
        /// <summary>
        /// Reference position in degrees; each job offset given to AddJob is added to it.
        /// </summary>
        const double Lat = 10, Long = 20;

        public JobSearchTests()
        {
            // xUnit builds a new instance for each test, so this clears the table before every
            // test.
            AppVars.dataStops.DataTable.Clear();
        }

        public void Dispose()
        {
            AppVars.dataStops.DataTable.Clear();
            File.Delete(TestPaths.Code("config.xml"));
            Config.Vars = new ConfigVars();
        }

        static void AddJob(string jobNumber, double north, double east, string status = null, string canCorrect = null, int sortOrder = 0)
        {
            var row = AppVars.dataStops.DataTable.Rows.Add();
            row[dStops.Fields.JobNumber.ToString()] = jobNumber;
            row[dStops.Fields.AddStreet.ToString()] = jobNumber + " Street";
            // GeoY holds latitude and GeoX longitude, both stored as decimal.
            row[dStops.Fields.GeoY.ToString()] = (decimal)(Lat + north);
            row[dStops.Fields.GeoX.ToString()] = (decimal)(Long + east);
            if (status != null) row[dStops.Fields.JobStatus.ToString()] = status;
            if (canCorrect != null) row[dStops.Fields.CanCorrect.ToString()] = canCorrect;
            row[dStops.Fields.SortOrder.ToString()] = sortOrder;
        }

        static string Find(ClosestJobSearcher searcher, double threshold = 0.01)
        {
            // Threshold is set before Search because it bounds the box around the searcher's
            // position; 0.01 keeps jobs within that many degrees.
            searcher.Threshold = threshold;
            var job = searcher.Search(AppVars.dataStops);
            return job == null ? null : job.JobNumber;
        }

        [Fact]
        public void ClosestJobIsTheNearestOpenJobInTheBox()
        {
            AddJob("Far", 0.008, 0);
            AddJob("Near", 0.002, 0.001);
            AddJob("Done", 0.0005, 0, "Done");
            // At 0.02 north this job lies beyond the 0.01 threshold, and Done is excluded by its
            // status, leaving Far and Near in range.
            AddJob("Outside", 0.02, 0);
            var searcher = new ClosestJobSearcher(Lat, Long, 0);
            Assert.Equal("Near", Find(searcher));
            Assert.Equal(2, searcher.JobsWithinThreshold.Count);
            Assert.Equal(2, searcher.JobDiagInfo.Count);

            // One degree north of every job, nothing falls within the threshold.
            Assert.Null(Find(new ClosestJobSearcher(Lat + 1, Long, 0)));

            // A culture with a decimal comma finds the same job.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("Near", Find(searcher));
            }
            finally
            {
                // Restores the culture in finally so later code on this thread is unaffected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AngleSearchPrefersTheJobOnTheDriversLeft()
        {
            AddJob("Right", 0, 0.001);
            AddJob("Left", 0, -0.003);
            AddJob("Ahead", 0.0005, 0);
            // Heading 0 faces north, so the driver's left is west and Left, 0.003 west, wins over
            // the nearer Right and Ahead; with heading 180 the left is east, so Right wins.
            Assert.Equal("Left", Find(new ClosestJobSearcherAngle(Lat, Long, 0)));
            Assert.Equal("Right", Find(new ClosestJobSearcherAngle(Lat, Long, 180)));
        }

        [Fact]
        public void PolygonSearchRanksOnlyJobsInsideItsPolygon()
        {
            // libgdiplus tells inside from outside only to about one unit, so the polygon is large.
            AddJob("Right", 0.5, 1.5);
            AddJob("Left", -0.5, -2);
            var searcher = new ClosestJobSearcherPoly(Lat, Long, 0);
            // Right is nearer, about 1.58 degrees against 2.06 for Left, yet Left is chosen
            // because only jobs inside the polygon are ranked.
            Assert.Equal("Left", Find(searcher, 2));
            Assert.Equal(4, searcher.PolygonPoints.Length);
            var right = searcher.JobDiagInfo.Single(d => d.JobNum == "Right");
            // A job outside the polygon still gets a diagnostic entry, but its Distance stays 0.
            Assert.Equal(0d, right.Distance);
        }

        [Fact]
        public void JobListFiltersAndSortsByAppTypeAndFollowsConfigLoads()
        {
            AddJob("Open2", 0, 0, sortOrder: 2);
            // Open1 has an empty status, which counts as open just like Open2's unset one.
            AddJob("Open1", 0, 0, "", sortOrder: 1);
            AddJob("Done", 0, 0, "Done", "False", 0);
            AddJob("Correctable", 0, 0, "Done", "True", 3);
            var view = AppVars.dataStops.DataTable.DefaultView;

            Config.Vars = new ConfigVars { AppType = "Residential" };
            new ResJobList();
            // Residential shows every job, ordered by SortOrder from 0 to 3.
            Assert.Equal(new[] { "Done", "Open1", "Open2", "Correctable" }, view.Cast<System.Data.DataRowView>().Select(r => r["JobNumber"]));

            File.WriteAllText(TestPaths.Code("config.xml"), "<ConfigVars><AppType>Commercial</AppType><ModMin>0</ModMin></ConfigVars>");
            // LoadConfig reloads from config.xml, and the existing view is refiltered without
            // building a new list.
            Config.LoadConfig();
            // Commercial with ModMin 0 hides completed jobs.
            Assert.Equal(new[] { "Open1", "Open2" }, view.Cast<System.Data.DataRowView>().Select(r => r["JobNumber"]));

            File.WriteAllText(TestPaths.Code("config.xml"), "<ConfigVars><AppType>Commercial</AppType><ModMin>5</ModMin></ConfigVars>");
            Config.LoadConfig();
            // With ModMin 5, a completed job whose CanCorrect is True reappears, while Done, with
            // CanCorrect False, stays hidden.
            Assert.Equal(new[] { "Open1", "Open2", "Correctable" }, view.Cast<System.Data.DataRowView>().Select(r => r["JobNumber"]));
        }
    }
}
