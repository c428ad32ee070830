using System.IO;
using GenLib.Utils;

namespace Tests
{
    /// <summary>
    /// Where the library reads and writes its files: the folder of GenLib.dll.
    /// </summary>
    public static class TestPaths
    {
        public static string CodeDir
        {
            get { return Path.GetDirectoryName(typeof(General).Assembly.Location); }
        }

        public static string Code(string name)
        {
            return Path.Combine(CodeDir, name);
        }

        /// <summary>
        /// Today's log, read while the library may still be writing it.
        /// </summary>
        public static string LogText()
        {
            var file = Code("log" + System.DateTime.Today.ToString("yyyyMMdd") + ".TXT");
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
