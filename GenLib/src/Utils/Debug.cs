/*
 * Appends timestamped lines tagged with the thread's hash code to debug.txt under CodePath and
 * echoes them to the console; Clear deletes the file.
 */
using System;
using System.IO;
using System.Threading;

namespace GenLib.Utils
{
    public class Debug
    {
        private static readonly object _oLock = new Object();

        public static void Item(string psItem)
        {
            // The shared lock keeps concurrent writers and Clear from using the file at once. The
            // path is built by plain concatenation, so CodePath must end with a separator.
            lock (_oLock)
            {
                string sOut = Thread.CurrentThread.GetHashCode().ToString() + " " + DateTime.Now.ToLongTimeString() + " " + psItem;

                StreamWriter swTemp = File.AppendText(General.CodePath + "debug.txt");
                swTemp.WriteLine(sOut);
                swTemp.Close();

                Console.WriteLine(sOut);
            }
        }

        public static void Clear()
        {
            lock (_oLock)
            {
                if (File.Exists(General.CodePath + "debug.txt"))
                    File.Delete(General.CodePath + "debug.txt");
            }
        }
    }
}
