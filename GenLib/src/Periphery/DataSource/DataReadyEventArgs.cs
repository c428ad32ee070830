using System;

namespace GenLib.Periphery.DataSource
{
    public class TextReadyEventArgs : EventArgs
    {
        public TextReadyEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class BinaryDataReadyEventArgs : EventArgs
    {
        public BinaryDataReadyEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }

        /// <summary>
        /// How many bytes from the start of Data the handler consumed; the rest waits for more.
        /// </summary>
        public int LengthParsed { get; set; }
    }
}
