using System.Runtime.InteropServices;

namespace GenLib.Responses
{
    /// <summary>
    /// The Win32 SYSTEMTIME structure that SetSystemTime takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }
}
