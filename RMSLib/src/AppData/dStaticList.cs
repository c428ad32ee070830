using System.Data;

namespace RMSLib.AppData
{
    /// <summary>
    /// The server's code lists, one row a code of a list type.
    /// </summary>
    public static class dStaticList
    {
        public static DataTable DataTable = CreateTable();

        private static DataTable CreateTable()
        {
            DataTable table = new DataTable("staticlist");
            table.Columns.Add("ListType", typeof(string));
            table.Columns.Add("Code", typeof(string));
            return table;
        }

        /// <summary>
        /// The first code of the EPServiceType list, or "" when there is none.
        /// </summary>
        public static string GetFirstEPServiceType()
        {
            foreach (DataRow row in DataTable.Rows)
            {
                if (row["ListType"].ToString() == "EPServiceType")
                    return row["Code"].ToString();
            }
            return "";
        }
    }
}
