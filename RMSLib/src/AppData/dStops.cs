/*
 * Defines the stops table and a typed wrapper over one of its rows. dStops builds one column per
 * Fields member, and dStopsRow looks a column up by the same member's name, turning DBNull into a
 * default so callers get plain values. Only the service and container fields can be written back
 * through the wrapper.
 */
using System;
using System.Data;

namespace RMSLib.AppData
{
    /// <summary>
    /// The jobs of the route, one row a stop.
    /// </summary>
    public class dStops : dTable
    {
        public enum Fields
        {
            JobNumber,
            AddStreet,
            GeoX,
            GeoY,
            JobStatus,
            CanCorrect,
            SortOrder,
            ServiceType,
            ContainerType,
            ContainerDesc,
            CreatedByDevice
        }

        public dStops()
            : base("stops")
        {
            // Enum.GetValues yields the members in value order, so the columns follow the enum; a
            // new member becomes a string column unless it is given a type below.
            foreach (Fields field in Enum.GetValues(typeof(Fields)))
            {
                Type type = typeof(string);
                // Coordinates are decimal; the example's AddJob stores latitude in GeoY and
                // longitude in GeoX, e.g. GeoY -33.8700 and GeoX 151.2100.
                if (field == Fields.GeoX || field == Fields.GeoY)
                    type = typeof(decimal);
                else if (field == Fields.SortOrder)
                    type = typeof(int);
                else if (field == Fields.CreatedByDevice)
                    type = typeof(bool);
                // The column name is the member name, which is the key that dStopsRow and the
                // example use through field.ToString().
                DataTable.Columns.Add(field.ToString(), type);
            }
        }
    }

    /// <summary>
    /// Typed access to a row of dStops; an empty value reads as "", 0 or false.
    /// </summary>
    public class dStopsRow
    {
        private readonly DataRow _row;

        public dStopsRow(DataRow row)
        {
            _row = row;
        }

        /// <summary>
        /// Gives the stored value, or the given default when the cell is DBNull; a row filled by
        /// the example's AddJob leaves SortOrder unset, so SortOrder reads 0 and CreatedByDevice
        /// reads false.
        /// </summary>
        private object Value(dStops.Fields field, object empty)
        {
            object value = _row[field.ToString()];
            return value == DBNull.Value ? empty : value;
        }

        /// <summary>
        /// Each cast matches the column type set in dStops, so changing a type there means changing
        /// its cast here, or the getter throws InvalidCastException.
        /// </summary>
        public string JobNumber { get { return (string)Value(dStops.Fields.JobNumber, ""); } }
        public string AddStreet { get { return (string)Value(dStops.Fields.AddStreet, ""); } }
        public decimal GeoX { get { return (decimal)Value(dStops.Fields.GeoX, 0m); } }
        public decimal GeoY { get { return (decimal)Value(dStops.Fields.GeoY, 0m); } }
        public string JobStatus { get { return (string)Value(dStops.Fields.JobStatus, ""); } }
        public string CanCorrect { get { return (string)Value(dStops.Fields.CanCorrect, ""); } }
        public int SortOrder { get { return (int)Value(dStops.Fields.SortOrder, 0); } }
        public bool CreatedByDevice { get { return (bool)Value(dStops.Fields.CreatedByDevice, false); } }

        public string ServiceType
        {
            get { return (string)Value(dStops.Fields.ServiceType, ""); }
            // Setters write straight into the wrapped row, so the change is seen by the row's
            // table and any view over it.
            set { _row[dStops.Fields.ServiceType.ToString()] = value; }
        }

        public string ContainerType
        {
            get { return (string)Value(dStops.Fields.ContainerType, ""); }
            set { _row[dStops.Fields.ContainerType.ToString()] = value; }
        }

        public string ContainerDesc
        {
            get { return (string)Value(dStops.Fields.ContainerDesc, ""); }
            set { _row[dStops.Fields.ContainerDesc.ToString()] = value; }
        }
    }
}
