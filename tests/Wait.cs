using System;
using System.Diagnostics;
using System.Threading;

namespace Tests
{
    public static class Wait
    {
        /// <summary>
        /// Waits up to ten seconds, or the given time, for the condition; returns its last value.
        /// </summary>
        public static bool For(Func<bool> condition, int milliseconds = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < milliseconds) Thread.Sleep(20);
            return condition();
        }
    }
}
