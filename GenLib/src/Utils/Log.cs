using System;
using System.IO;

namespace GenLib.Utils
{
    /// <summary>
    /// Appends lines to log&lt;yyyyMMdd&gt;.TXT in the code folder. The lock serializes writes only
    /// within this process.
    /// </summary>
    public class Log
    {
        private static readonly object _oLock = new Object();

        public static void Add(string message, string source)
        {
            lock (_oLock)
            {
                string sOut = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + source + "] " + message;

                StreamWriter swTemp = File.AppendText(General.CodePath + "log" + DateTime.Today.ToString("yyyyMMdd") + ".TXT");
                swTemp.WriteLine(sOut);
                swTemp.Close();
            }
        }
    }
}
