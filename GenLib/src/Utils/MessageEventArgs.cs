/*
 * Carries one text message, fixed when the arguments are created, to an event handler.
 */
using System;

namespace GenLib.Utils
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
