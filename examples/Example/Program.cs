/*
 * Runs the libraries end to end on local data. Three jobs go into the shared stops table, and a
 * ClosestJobSearcher picks one for a fix. The session is then saved, cleared and restored. Finally
 * a loopback TCP listener plays the scale's indicator, so ScaleIconixLC44 parses one frame. The
 * steps share the static AppVars and aSession state, so they must run in this order.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GenLib;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using RMSLib.App;
using RMSLib.AppData;

namespace Example
{
    /// <summary>
    /// A short run: settings, a few jobs, the closest job to a GPS fix, the session saved and
    /// restored, and one weight read from an Iconix indicator that this program plays itself.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Config.LoadConfig();
            aSession.Clear(true);

            AddJob("J100", "1 High St", -33.8700m, 151.2100m);
            AddJob("J101", "5 High St", -33.8702m, 151.2104m);
            AddJob("J102", "9 High St", -33.8710m, 151.2110m);

            // The fix -33.87015, 151.21035 differs from J100 by 0.00015 and 0.00035 but from J101
            // by 0.00005 and 0.00005, so J101 is nearest by coordinates alone.
            var searcher = new ClosestJobSearcher(-33.87015, 151.21035, 90) { Threshold = 0.01 };
            dStopsRow closest = searcher.Search(AppVars.dataStops);
            Console.WriteLine("Closest job: {0} at {1}", closest.JobNumber, closest.AddStreet);

            aSession.StoreLoginDetail(new Hashtable { { "DrvId", "D7" } }, new XmlLib("<out ok=\"yes\" SKey=\"K1\" RteNo=\"R12\"/>"));
            aSession.SaveSession(true);
            while (!aSession.CanRestore) Thread.Sleep(50);
            Thread.Sleep(500);
            aSession.Clear(false);
            aSession.Restore();
            Console.WriteLine("Restored route {0} with {1} jobs", aSession.RouteNumber, AppVars.dataStops.DataTable.Rows.Count);

            // Port 0 lets the system pick a free loopback port, which is then handed to the
            // scale's data provider.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var scale = new ScaleIconixLC44(new TcpDataProvider("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            var parsed = new ManualResetEvent(false);
            // The handler is attached before Connect, so a frame parsed at once still sets the
            // event.
            scale.PayloadParseCompleted += (s, e) => parsed.Set();
            scale.Connect();
            // AcceptTcpClient blocks until the provider connects, so Connect must start that
            // connection; from here this side acts as the indicator.
            using (TcpClient indicator = listener.AcceptTcpClient())
            {
                // One ASCII frame ending in CR LF, written as the indicator would send it.
                byte[] frame = Encoding.ASCII.GetBytes("ST,GS,+0012.50kg\r\n");
                indicator.GetStream().Write(frame, 0, frame.Length);
                // Waits at most 5 s; on timeout the program goes on and prints whatever
                // LatestWeight holds.
                parsed.WaitOne(5000);
            }
            Console.WriteLine("Weight: {0}", scale.LatestWeight.Weight);
            scale.Dispose();
            listener.Stop();
        }

        /// <summary>
        /// Sets only four columns, putting latitude in GeoY and longitude in GeoX; the rest stay
        /// DBNull, which dStopsRow reads as "", 0 or false.
        /// </summary>
        static void AddJob(string jobNumber, string street, decimal lat, decimal lng)
        {
            var row = AppVars.dataStops.DataTable.Rows.Add();
            row[dStops.Fields.JobNumber.ToString()] = jobNumber;
            row[dStops.Fields.AddStreet.ToString()] = street;
            row[dStops.Fields.GeoY.ToString()] = lat;
            row[dStops.Fields.GeoX.ToString()] = lng;
        }
    }
}
