/*
 * Keeps the run's tables as static fields, so all code shares the same instances, each built once
 * when the class is first used. dataStops and dataBins are subclasses that define their own
 * columns. Every other field starts as an empty table with the given name and no columns.
 */
namespace RMSLib.AppData
{
    /// <summary>
    /// The data of the route run, saved and restored with the session.
    /// </summary>
    public static class AppVars
    {
        public static dStops dataStops = new dStops();
        public static dBins dataBins = new dBins();
        public static dTable dataFuel = new dTable("fuel");
        public static dTable dataMsgDispatch = new dTable("msgdispatch");
        public static dTable dataMsgTruck = new dTable("msgtruck");
        public static dTable dataTip = new dTable("tip");
        public static dTable dataBinsOnBoard = new dTable("binsonboard");
        public static dTable dataTipLocations = new dTable("tiplocations");
        public static dTable dataSections = new dTable("sections");
        public static dTable dataNotes = new dTable("notes");
        public static dTable BinItems = new dTable("binitems");
    }
}
