namespace GenLib
{
    /// <summary>
    /// The settings in config.xml, one public field each.
    /// </summary>
    public class ConfigVars
    {
        /// <summary>Seconds between GPS thread events.</summary>
        public int GPSInterval = 5;
        /// <summary>Seconds between queue thread events.</summary>
        public int QueueInterval = 30;
        /// <summary>Seconds between correction thread events.</summary>
        public int Correction_Thread_Period = 60;
        /// <summary>Minutes; the correction thread runs only when above 0.</summary>
        public int ModMin = 0;
    }
}
