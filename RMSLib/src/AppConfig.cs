using System;

namespace RMSLib.App
{
    public static class AppConfig
    {
        public enum AppTypeEnum
        {
            Residential,
            Commercial
        }

        /// <summary>
        /// The kind of run, from the AppType setting.
        /// </summary>
        public static AppTypeEnum AppType
        {
            get { return (AppTypeEnum)Enum.Parse(typeof(AppTypeEnum), GenLib.Config.Vars.AppType, true); }
        }
    }
}
