using System;
using System.Collections.Generic;
using GenLib.Utils;
using System.Data;
using GenLib;
using RMSLib.AppData;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RMSLib.App
{
    /// <summary>
    /// Finds the open job nearest the GPS fix; derived classes replace the ranking in GetClosestJob
    /// with ones that use the heading.
    /// </summary>
    public class ClosestJobSearcher
    {
        public double GpsLat; // <- for diagnostics only
        public double GpsLong; // <- for diagnostics only
        public double GpsDirection; // <- used by some derived classes
        protected DataView m_jobsWithinThreshold;
        /// <summary>
        /// Half-width of the search box in the same units as GeoX/GeoY.
        /// </summary>
        double m_threshold = 80.0d;
        List<DiagInfo> m_jobDiagInfo = new List<DiagInfo>();

        public ClosestJobSearcher(double gpsLat, double gpsLong, double gpsDirection)
        {
            this.GpsLat = gpsLat;
            this.GpsLong = gpsLong;
            this.GpsDirection = gpsDirection;
        }

        public double Threshold
        {
            get { return m_threshold; }
            set { m_threshold = value; }
        }
        public DataView JobsWithinThreshold
        { get { return m_jobsWithinThreshold; } }

        public dStopsRow Search(dStops allJobs)
        {
            Log.Add("Initialise Search", "ArmLifted");
            Log.Add(String.Format("Lat: {0}, Long:{1}, Direction:{2}",
                GpsLat, GpsLong, GpsDirection), "ArmLifted");
            Log.Add("Thres: " + this.Threshold.ToString(), "ArmLifted");
            // Limit the records to ones that are within our threshold
            double minX = GpsLong - Threshold;
            double maxX = GpsLong + Threshold;
            double minY = GpsLat - Threshold;
            double maxY = GpsLat + Threshold;
            // Bounds go into the filter with "." as the decimal point, as the expression reads
            // numbers, whatever the culture.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            m_jobsWithinThreshold = new DataView(
                allJobs.DataTable,
                dStops.Fields.GeoX.ToString() + " >= " + minX.ToString(invariant) +
                " and " + dStops.Fields.GeoX.ToString() + " <= " + maxX.ToString(invariant) +
                " and " + dStops.Fields.GeoY.ToString() + " >= " + minY.ToString(invariant) +
                " and " + dStops.Fields.GeoY.ToString() + " <= " + maxY.ToString(invariant) +
                " and (" + dStops.Fields.JobStatus.ToString() + " = '' or " +
                dStops.Fields.JobStatus.ToString() + " is null)", //exclude cancelled/done
                "",
                System.Data.DataViewRowState.CurrentRows);

            Log.Add("Stops Included: " + m_jobsWithinThreshold.Count.ToString(), "ArmLifted");

            JobDiagInfo.Clear();

            if (m_jobsWithinThreshold.Count == 0)
                return null;

            return GetClosestJob();
        }
        /// <summary>
        /// Retrieve the closest job to the current coordinates and track
        /// </summary>
        /// <returns></returns>
        protected virtual dStopsRow GetClosestJob()
        {
            Log.Add("Using distance-only search.", "ArmLifted");
            // Find out the closest between these two
            dStopsRow drClosest = null;
            double distBest = double.MaxValue;
            foreach (DataRowView drv in m_jobsWithinThreshold)
            {
                dStopsRow job = new dStopsRow(drv.Row);
                double jobX = Decimal.ToDouble(job.GeoX);
                double jobY = Decimal.ToDouble(job.GeoY);
                double sphSreet = GenLib.Utils.Mapping.sphDistance(GpsLong, GpsLat, jobX, jobY);
                if (sphSreet < distBest)
                {
                    Log.Add("Found Closer: " + job.AddStreet, "ArmLifted");
                    drClosest = job;
                    distBest = sphSreet;
                }
                DiagInfo coord = new DiagInfo(job);
                JobDiagInfo.Add(coord);
                coord.Distance = sphSreet;
            }
            return drClosest;
        }

        public List<DiagInfo> JobDiagInfo
        {
            get { return m_jobDiagInfo; }
        }

        public class DiagInfo
        {
            public string JobNum;
            public double Latitude;
            public double Longitude;
            public double Distance;
            /// <summary>
            /// MaxValue marks a job that was not scored by angle or penalty.
            /// </summary>
            public double Angle = double.MaxValue;
            public double Penalty = double.MaxValue;

            public DiagInfo(dStopsRow job)
            {
                this.JobNum = job.JobNumber;
                this.Latitude = Decimal.ToDouble(job.GeoY);
                this.Longitude = Decimal.ToDouble(job.GeoX);
            }
        }
    }
    /// <summary>
    /// Provides additional search functionality based on track. Useful when the
    /// truck can travel in both directions
    /// </summary>
    public class ClosestJobSearcherAngle : ClosestJobSearcher
    {
        public ClosestJobSearcherAngle(double gpsLat, double gpsLong, double gpsDirection)
            : base(gpsLat, gpsLong, gpsDirection)
        { }

        protected override dStopsRow GetClosestJob()
        {
            Log.Add("Using angle and distance search.", "ArmLifted");
            // Find out the closest between these two
            dStopsRow drClosest = null;
            double penaltyBest = double.MaxValue;

            // We are going to see what the maximum distance
            // Anything double this will increase our chances of wrong
            // street selection.
            double distMax = double.MaxValue;

            // Used to determine the maximum Distance and Penalty
            distMax = GenLib.Utils.Mapping.sphDistance(GpsLong, GpsLat,
                GpsLong + Threshold, GpsLat + Threshold);

            foreach (DataRowView drv in JobsWithinThreshold)
            {
                dStopsRow job = new dStopsRow(drv.Row);
                // Check if within our correct angle
                double jobY = Decimal.ToDouble(job.GeoY);
                double jobX = Decimal.ToDouble(job.GeoX);
                double angle = GenLib.Utils.Mapping.bearingBtwPoints(GpsLat, GpsLong, jobY, jobX);
                // Bearings are normalised to 0..360 before the heading is subtracted.
                if (angle < 0.0) angle += 360.0;

                // Determine the direction

                double relAngle = angle - GpsDirection;
                if (relAngle < 0.0)
                    relAngle += 360;

                DiagInfo coord = new DiagInfo(job);
                JobDiagInfo.Add(coord);
                coord.Angle = relAngle;

                // We check that the relative angle is direct on the
                // driver side. This also searched backwards. In
                // some cases we needed a wider search because of
                // the poor GPS and also because in town houses are so
                // close together that distance was not that significant.
                if (relAngle > 190 && relAngle < 370)
                {
                    double angleDis = relAngle - 270;
                    // Overshooting 270 costs four times more than falling short: 300 gives 30*4/90
                    // = 1.33 and 240 gives 0.33.
                    if (angleDis > 0) angleDis = angleDis * 4;
                    angleDis = Math.Abs(angleDis);
                    angleDis /= 90.0;

                    double distStreet = GenLib.Utils.Mapping.sphDistance(GpsLong, GpsLat, jobX, jobY);

                    // Example: half of distMax with a 240 angle gives 0.5 + 0.033 = 0.533; the
                    // angle term weighs a tenth of the distance term.
                    double fPenalty = (distStreet / (distMax == 0d ? 1d : distMax)) + (angleDis * 0.1);

                    if (fPenalty < penaltyBest)
                    {
                        penaltyBest = fPenalty;
                        drClosest = job;
                    }
                    coord.Distance = distStreet;
                    coord.Penalty = fPenalty;
                }
            }
            return drClosest;
        }
    }
    /// <summary>
    /// Provides additional search functionality based on track. Useful when the
    /// truck can travel in both directions
    /// </summary>
    public class ClosestJobSearcherPoly : ClosestJobSearcher
    {
        public ClosestJobSearcherPoly(double gpsLat, double gpsLong, double gpsDirection)
            : base(gpsLat, gpsLong, gpsDirection)
        { }
        PointF[] m_polygonPoints;
        public PointF[] PolygonPoints
        {
            get { return m_polygonPoints; }
        }

        protected override dStopsRow GetClosestJob()
        {
            Log.Add("Using polygon and distance search.", "ArmLifted");
            // Find out the closest between these two
            dStopsRow drClosest = null;

            // Begin generating the polygon with the delimiters being the direction
            double sphTrack = GpsDirection;
            Log.Add("Current Track: " + sphTrack.ToString(), "ArmLifted");

            // Determine the 2 points in front of us
            m_polygonPoints = new PointF[4];
            double sphLong = GpsLong;
            double sphLat = GpsLat;
            double sphRad = Threshold / 2.0;
            for (int n = 0; n < m_polygonPoints.Length; n++)
            {
                // The first side is Threshold/2 * 10 = 5 * Threshold long; the later ones become
                // Threshold * 10, because sphRad is reset to Threshold and then multiplied at the
                // start of each pass.
                sphRad *= 10.0; //make the poly longer in the correct direction
                double[] sphPoints = GenLib.Utils.Mapping.sphGetpt(sphLong, sphLat, sphRad, sphTrack);
                m_polygonPoints[n] = new PointF((float)sphPoints[0], (float)sphPoints[1]);
                Log.Add(String.Format("Point {0} = {1} ", n, m_polygonPoints[n]), "ArmLifted");
                sphTrack -= 90;
                if (sphTrack < 0) sphTrack += 360;
                sphLong = sphPoints[0]; //update for next radius calc
                sphLat = sphPoints[1];
                sphRad = Threshold;
            }
            GraphicsPath newPath = new GraphicsPath();
            newPath.AddPolygon(m_polygonPoints);
            newPath.CloseAllFigures();

            double sphDist = double.MaxValue;

            foreach (DataRowView drv in JobsWithinThreshold)
            {
                dStopsRow dsrStop = new dStopsRow(drv.Row);
                double sphXcoord = Decimal.ToDouble(dsrStop.GeoX);
                double sphYcoord = Decimal.ToDouble(dsrStop.GeoY);
                DiagInfo coord = new DiagInfo(dsrStop);
                JobDiagInfo.Add(coord);

                PointF newPoint = new PointF((float)sphXcoord, (float)sphYcoord);
                // Only jobs inside the polygon are ranked; the others are listed in JobDiagInfo
                // with no distance.
                if (newPath.IsVisible(newPoint))
                {
                    double sphStreet = GenLib.Utils.Mapping.sphDistance(GpsLong, GpsLat, sphXcoord, sphYcoord);
                    if (sphStreet < sphDist)
                    {
                        Log.Add("Found Closer: " + dsrStop.AddStreet, "ArmLifted");
                        drClosest = dsrStop;
                        sphDist = sphStreet;
                    }
                    coord.Distance = sphStreet;
                }
            }
            newPath.Dispose();
            return drClosest;
        }
    }
}
