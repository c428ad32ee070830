using System;
using System.IO;
using System.Xml.Serialization;
using GenLib.Utils;

namespace GenLib
{
    /// <summary>
    /// The program's settings, read from config.xml in the code folder.
    /// </summary>
    public static class Config
    {
        private static readonly string LogSource = "Config";

        public delegate void OnLoadDelegate();
        public static event OnLoadDelegate OnLoad;

        public static ConfigVars Vars = new ConfigVars();

        /// <summary>
        /// A missing or unreadable file keeps the current values. OnLoad is raised either way.
        /// </summary>
        public static void LoadConfig()
        {
            string sFile = General.CodePath + "config.xml";
            if (File.Exists(sFile))
            {
                try
                {
                    using (var reader = File.OpenRead(sFile))
                    {
                        Vars = (ConfigVars)new XmlSerializer(typeof(ConfigVars)).Deserialize(reader);
                    }
                }
                catch (Exception ex)
                {
                    Log.Add(string.Format("Error when reading \"{0}\": {1}", sFile, ex.Message), LogSource);
                }
            }
            else
            {
                Log.Add(string.Format("\"{0}\" not found, using defaults.", sFile), LogSource);
            }

            if (OnLoad != null)
            {
                OnLoad();
            }
        }
    }
}
