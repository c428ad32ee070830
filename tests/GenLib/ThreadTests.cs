/*
 * Exercises the timer threads and the UI message queue. A counter in the TimerEvent handler
 * records each firing while tTimerThread is driven through its start, stop, FireNow and ResetTimer
 * controls. tThreads is started from Config.Vars and checked for the intervals and active flags it
 * derives from it. tUIMessage is checked to announce pending messages once per check and to pop
 * them first in, first out. Config.Vars and the tUIMessage event are static, so each test puts
 * them back when done.
 */
using System;
using System.Diagnostics;
using System.Threading;
using GenLib;
using GenLib.Threads;
using Xunit;

namespace Tests.GenLib
{
    public class ThreadTests
    {
        [Fact]
        public void TimerThreadFiresPeriodicallyAndStops()
        {
            var timer = new tTimerThread("T");
            int count = 0;
            // Interlocked keeps the increment atomic whichever thread raises TimerEvent.
            timer.TimerEvent += () => Interlocked.Increment(ref count);
            timer.StartTimer(1, 20);
            Assert.True(Wait.For(() => count >= 2));

            timer.StopTimer();
            Assert.False(timer.TimerActive);
            // The count at stop time is kept so the pause below can show that no later event
            // arrives.
            int stopped = count;
            Thread.Sleep(1200);
            Assert.Equal(stopped, count);
        }

        [Fact]
        public void TimerThreadFiresNowAndResetPostponesTheNextEvent()
        {
            var timer = new tTimerThread("F");
            int count = 0;
            bool forced = false;
            // ForcedEvent is read inside the handler, while the forced event is still being
            // raised.
            timer.TimerEvent += () => { forced = timer.ForcedEvent; Interlocked.Increment(ref count); };
            timer.StartTimer(2, 20);
            Assert.True(Wait.For(() => timer.TimerActive));

            timer.FireNow = true;
            Assert.True(Wait.For(() => count == 1));
            Assert.True(forced);

            // The count must stay at one through the 2.5 s of these two pauses, so setting
            // ResetTimer has pushed the next periodic event past that window.
            Thread.Sleep(1500);
            timer.ResetTimer = true;
            Thread.Sleep(1000);
            Assert.Equal(1, count);
            timer.StopTimer();
        }

        [Fact]
        public void ThreadsStartWithTheConfiguredIntervals()
        {
            // Intervals are given in seconds and come back in milliseconds, so GPSInterval 7 gives
            // TimerInterval 7000; ModMin 0 leaves the correction thread off.
            Config.Vars = new ConfigVars { GPSInterval = 7, QueueInterval = 9, Correction_Thread_Period = 11, ModMin = 0 };
            tThreads.StartThreads();
            Assert.Equal(7000, tThreads.GPSThread.TimerInterval);
            Assert.Equal(9000, tThreads.QueueThread.TimerInterval);
            Assert.True(tThreads.UIMsgThread.TimerActive);
            Assert.False(tThreads.CorrectionThread.TimerActive);

            tThreads.StopThreads();
            Assert.True(tQueue.QueueAbort);
            Assert.False(tThreads.GPSThread.TimerActive || tThreads.QueueThread.TimerActive || tThreads.UIMsgThread.TimerActive);

            // With ModMin above zero the correction thread starts too, on
            // Correction_Thread_Period: 11 s gives 11000 ms.
            Config.Vars.ModMin = 1;
            tThreads.StartThreads();
            Assert.True(tThreads.CorrectionThread.TimerActive);
            Assert.Equal(11000, tThreads.CorrectionThread.TimerInterval);

            // Unlike StopThreads above, the asynchronous stop is checked by waiting for the flags
            // to drop rather than at once.
            tThreads.StopThreadsAsync();
            Assert.True(Wait.For(() => !tThreads.CorrectionThread.TimerActive && !tThreads.GPSThread.TimerActive));
            // Resets the shared configuration so later tests start from defaults.
            Config.Vars = new ConfigVars();
        }

        [Fact]
        public void UIMessagesAreAnnouncedAndPoppedInOrder()
        {
            int raised = 0;
            tUIMessage.MessageAvailableDelegate handler = () => raised++;
            tUIMessage.MessageAvailable += handler;
            try
            {
                tUIMessage.DeleteAll();
                // With the queue empty, no MessageAvailable is raised.
                tUIMessage.CheckMessages();
                Assert.Equal(0, raised);

                tUIMessage.Add("first", "1");
                tUIMessage.Add("second", "2");
                // Two pending messages still raise the event only once per check.
                tUIMessage.CheckMessages();
                Assert.Equal(1, raised);

                string action = null, parameter = null;
                Assert.True(tUIMessage.PopMessage(ref action, ref parameter));
                Assert.Equal("first", action);
                Assert.Equal("1", parameter);
                Assert.True(tUIMessage.PopMessage(ref action, ref parameter));
                Assert.Equal("second", action);
                // PopMessage returns false once the queue is empty.
                Assert.False(tUIMessage.PopMessage(ref action, ref parameter));
            }
            finally
            {
                // The event is static, so the handler is removed even when an assertion fails.
                tUIMessage.MessageAvailable -= handler;
            }
        }
    }
}
