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
        /// <summary>The unit weights are shown in.</summary>
        public GenLib.Periphery.Scale.UnitOfMessure DisplayWeightUnit = GenLib.Periphery.Scale.UnitOfMessure.Kg;
        /// <summary>The memory dump NBug writes on a fatal error; Full keeps reports local.</summary>
        public NBug.Enums.MiniDumpType FatalErrorMiniDump = NBug.Enums.MiniDumpType.None;
        public bool CrashReportSubmissionEnabled = false;
        /// <summary>Crash report URLs, one a line.</summary>
        public string CrashReportDestinations = "";
        /// <summary>Seconds between process memory checks.</summary>
        public int ProcessMonitorInterval = 60;
        /// <summary>MB of private memory before the memory alert counts; 0 turns it off.</summary>
        public int MemoryUsageAlertThreshold = 0;
        /// <summary>Seconds before the restart or reboot after a fatal error.</summary>
        public int FatalErrorRebootMaxDelay = 60;
        public GenLib.Configuration.FatalErrorAction FatalErrorAction = GenLib.Configuration.FatalErrorAction.RestartProgram;
        /// <summary>The kind of run: Residential or Commercial.</summary>
        public string AppType = "Residential";
    }
}
