// Stand-in for the terminal's hardware watchdog (a device that reboots the terminal when it is
// not fed). It only logs and remembers that it was enabled.
using System.Diagnostics;

namespace GenLib.VTC
{
    public static class VTCDevice
    {
        public static class WatchDog
        {
            public static bool Enabled { get; private set; }

            public static void Enable()
            {
                Enabled = true;
                Trace.TraceWarning("WatchDog stand-in: enabled.");
            }
        }
    }
}
