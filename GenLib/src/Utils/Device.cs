/*
 * Holds the terminal's device ids, and restarts the program or reboots the device either now or
 * after a delay. The delayed forms set their IsScheduled flag and keep a one-shot timer in
 * _scheduled, which fires on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace GenLib.Utils
{
    public class DeviceItem
    {
        public string Id;
    }

    /// <summary>
    /// The terminal's identity (device.txt in the code folder, one id a line) and its restart and
    /// reboot.
    /// </summary>
    public static class Device
    {
        private static readonly string LogSource = "Device";
        private static System.Threading.Timer _scheduled;

        public static List<DeviceItem> DeviceItems = new List<DeviceItem>();

        public static bool RebootIsScheduled { get; private set; }

        public static bool RestartProgramIsScheduled { get; private set; }

        public static void LoadDeviceInfo()
        {
            // Builds a new list and swaps it in at the end, trimming lines and skipping blank
            // ones. If device.txt is missing or unreadable, File.ReadAllLines throws and the old
            // list stays.
            var items = new List<DeviceItem>();
            foreach (var line in File.ReadAllLines(General.CodePath + "device.txt"))
            {
                if (line.Trim() != "")
                {
                    items.Add(new DeviceItem { Id = line.Trim() });
                }
            }
            DeviceItems = items;
        }

        /// <summary>
        /// Starts the program again and ends this one.
        /// </summary>
        public static void RestartProgram()
        {
            Logger.Warn(LogSource, "Restarting the program.");
            Application.Restart();
        }

        public static void RestartProgram(int seconds)
        {
            Logger.Warn(LogSource, string.Format("Program restart in {0} s.", seconds));
            RestartProgramIsScheduled = true;
            // The timer takes milliseconds, so a delay of 60 seconds becomes 60000;
            // Timeout.Infinite makes the timer fire only once.
            _scheduled = new System.Threading.Timer(state => RestartProgram(), null, seconds * 1000, System.Threading.Timeout.Infinite);
        }

        public static void Reboot(int seconds)
        {
            Logger.Warn(LogSource, string.Format("Reboot in {0} s.", seconds));
            RebootIsScheduled = true;
            _scheduled = new System.Threading.Timer(state => Reboot(), null, seconds * 1000, System.Threading.Timeout.Infinite);
        }

        public static void Reboot()
        {
            Logger.Warn(LogSource, "Rebooting the device.");
            // A failed reset is only logged, so the caller goes on running and RebootIsScheduled
            // stays as it was.
            try
            {
                General.DeviceReset();
            }
            catch (Exception ex)
            {
                Logger.Error(LogSource, string.Format("Reboot failed: {0}", ex.Message));
            }
        }
    }
}
