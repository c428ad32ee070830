using System.Data;

namespace RMSLib.AppData
{
    /// <summary>
    /// The bins known to the run; a bin on board travels with the truck.
    /// </summary>
    public class dBins : dTable
    {
        public dBins()
            : base("bins")
        {
            DataTable.Columns.Add("BinNo", typeof(string));
            DataTable.Columns.Add("Location", typeof(string));
            DataTable.Columns.Add("OnBoard", typeof(bool));
        }

        /// <summary>
        /// Clears the location of every bin on board, so a restored session shows no stale site.
        /// </summary>
        public void ResetBOBLocations()
        {
            foreach (DataRow row in DataTable.Rows)
            {
                if (row["OnBoard"] is bool && (bool)row["OnBoard"])
                    row["Location"] = "";
            }
        }
    }
}
