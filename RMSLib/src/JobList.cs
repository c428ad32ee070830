namespace RMSLib.App
{
    /// <summary>
    /// A list of the route's jobs over a view of the stops table.
    /// </summary>
    public abstract class JobList
    {
        protected abstract System.Data.DataView DataView { get; }
    }
}
