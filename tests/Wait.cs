using System;
using System.Diagnostics;
using System.Threading;

namespace Tests
{
    public static class Wait
    {
        /// <summary>
        /// Waits up to ten seconds for the condition; returns its last value.
        /// </summary>
        public static bool For(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            return condition();
        }
    }
}
