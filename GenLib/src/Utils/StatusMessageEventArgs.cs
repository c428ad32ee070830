/*
 * Event data that pairs a message with its kind, Loading, Info or Error; both are fixed when the
 * arguments are created and cannot change after.
 */
using System;

namespace GenLib.Utils
{
    public enum StatusMessageType
    {
        Loading,
        Info,
        Error
    }

    public class StatusMessageEventArgs : EventArgs
    {
        public StatusMessageEventArgs(StatusMessageType type, string message)
        {
            this.Type = type;
            this.Message = message;
        }

        public StatusMessageType Type { get; private set; }

        public string Message { get; private set; }
    }
}
