using System;
using Microsoft.Win32;

namespace GenLib.Utils
{
    public static class TeamViewer
    {
        /// <summary>
        /// The ClientID that TeamViewer keeps in the registry, or 0 when it is not there.
        /// </summary>
        public static long GetTeamViewerId()
        {
            foreach (var keyName in new[] { @"SOFTWARE\TeamViewer", @"SOFTWARE\Wow6432Node\TeamViewer" })
            {
                using (var key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    object value = key == null ? null : key.GetValue("ClientID");
                    if (value != null)
                    {
                        return Convert.ToInt64(value);
                    }
                }
            }
            return 0;
        }
    }
}
