using System.Data;

namespace RMSLib.AppData
{
    /// <summary>
    /// Holds one of the session's data tables under its own name.
    /// </summary>
    public class dTable
    {
        public dTable(string tableName)
        {
            DataTable = new DataTable(tableName);
        }

        public DataTable DataTable { get; private set; }
    }
}
