/*
 * The contract for an attached device: a Status that changes through Connect and Disconnect, a
 * StatusChanged event that reports each change, and Dispose for release.
 */
using System;

namespace GenLib.Periphery
{
    /// <summary>
    /// A device attached to the terminal, such as a scale.
    /// </summary>
    public interface IPeripheryDevice : IDisposable
    {
        PeripheryDeviceStatus Status { get; }

        event EventHandler<StatusChangedEventArgs> StatusChanged;

        void Connect();

        void Disconnect();
    }

    public enum PeripheryDeviceStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        ErrorOccured
    }

    /// <summary>
    /// Carries both ends of a change, for example Connecting to Connected, so handlers need not
    /// track the previous status.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(PeripheryDeviceStatus oldStatus, PeripheryDeviceStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public PeripheryDeviceStatus OldStatus { get; private set; }

        public PeripheryDeviceStatus NewStatus { get; private set; }
    }
}
