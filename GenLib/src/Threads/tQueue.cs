/*
 * Static state for the server queue, shared by every thread that reads or sets it;
 * ResponseProcessed only writes the queue id to the log through Log.Add.
 */
namespace GenLib.Threads
{
    /// <summary>
    /// The state shared with the server queue.
    /// </summary>
    public static class tQueue
    {
        private static readonly string LogSource = "tQueue";

        public static string SessionKey { get; set; }
        public static bool IgnoreServerResponse { get; set; }
        public static string ServerSyncUrl { get; set; } = "";
        public static bool QueueAbort { get; set; }

        public static void ResponseProcessed(int queueId)
        {
            GenLib.Utils.Log.Add(string.Format("Response {0} processed.", queueId), LogSource);
        }
    }
}
