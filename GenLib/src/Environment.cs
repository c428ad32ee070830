namespace GenLib
{
    /// <summary>
    /// The kind of device the program runs on.
    /// </summary>
    public static class Environment
    {
        public enum PlatformEnum
        {
            PPC,
            WCE,
            Win32
        }

        public static PlatformEnum Platform { get; set; } =
            System.Environment.OSVersion.Platform == System.PlatformID.WinCE ? PlatformEnum.WCE : PlatformEnum.Win32;
    }
}
