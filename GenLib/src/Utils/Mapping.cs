using System;

namespace GenLib.Utils
{
    /// <summary>
    /// Positions on a spherical earth in decimal degrees; distances are degrees of arc.
    /// </summary>
    public static class Mapping
    {
        private static double Rad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double Deg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Great-circle distance between two points.
        /// </summary>
        public static double sphDistance(double long1, double lat1, double long2, double lat2)
        {
            double sinLat = Math.Sin(Rad(lat2 - lat1) / 2);
            double sinLong = Math.Sin(Rad(long2 - long1) / 2);
            double a = sinLat * sinLat + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * sinLong * sinLong;
            return Deg(2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
        }

        /// <summary>
        /// Initial bearing from the first point to the second, -180 to 180 degrees from north.
        /// </summary>
        public static double bearingBtwPoints(double lat1, double long1, double lat2, double long2)
        {
            double dLong = Rad(long2 - long1);
            double y = Math.Sin(dLong) * Math.Cos(Rad(lat2));
            double x = Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2)) - Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(dLong);
            return Deg(Math.Atan2(y, x));
        }

        /// <summary>
        /// The point reached from (long, lat) after distance along bearing: { long, lat }.
        /// </summary>
        public static double[] sphGetpt(double longitude, double latitude, double distance, double bearing)
        {
            double lat1 = Rad(latitude), d = Rad(distance), b = Rad(bearing);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(b));
            double long2 = Rad(longitude) + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            return new double[] { Deg(long2), Deg(lat2) };
        }
    }
}
