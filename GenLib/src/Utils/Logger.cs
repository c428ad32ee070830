/*
 * Puts the level word and a space in front of each message before passing it to Log.Add. For
 * example, Warn("Device", "Reboot in 60 s.") is logged as [Device] WARN Reboot in 60 s. after
 * Log's timestamp. No level is filtered out.
 */
namespace GenLib.Utils
{
    /// <summary>
    /// Writes through Log with the level at the start of the message.
    /// </summary>
    public static class Logger
    {
        public static void Info(string source, string message)
        {
            Log.Add("INFO " + message, source);
        }

        public static void Debug(string source, string message)
        {
            Log.Add("DEBUG " + message, source);
        }

        public static void Warn(string source, string message)
        {
            Log.Add("WARN " + message, source);
        }

        public static void Error(string source, string message)
        {
            Log.Add("ERROR " + message, source);
        }

        public static void Fatal(string source, string message)
        {
            Log.Add("FATAL " + message, source);
        }
    }
}
