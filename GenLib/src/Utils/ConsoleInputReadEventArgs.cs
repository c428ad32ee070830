/*
 * Event data that carries one string of console input, set only at construction.
 */
using System;

namespace GenLib.Utils
{
    public class ConsoleInputReadEventArgs : EventArgs
    {
        public ConsoleInputReadEventArgs(string input)
        {
            this.Input = input;
        }

        public string Input { get; private set; }
    }
}
