/*
 * Runs a named background thread that polls every SleepInterval milliseconds and raises
 * PreTimerEvent, TimerEvent and PostTimerEvent whenever TimerInterval milliseconds have passed or
 * FireNow is set. Callers start and stop it through StartTimer and StopTimer, which hand off
 * through the TimerDone and TimerActive flags. Each flag and setting is read and written under its
 * own lock, so other threads can change them while the loop runs. Handlers run on the timer thread
 * itself, one event at a time, and due times are measured on a shared Stopwatch.
 */
using System;

namespace GenLib.Threads
{
    public class tTimerThread
    {
        public delegate void TimerDelegate();

        public event TimerDelegate PreTimerEvent;
        public event TimerDelegate TimerEvent;
        public event TimerDelegate PostTimerEvent;

        private bool _bTimerActive = false;
        private bool _bTimerDone=true;
        private bool _bForcedEvent=false;
        private bool _bEventActive=false;
        private bool _bFireNow=false;
        /// <summary>
        /// Defaults: one minute between events and 500 ms between polls.
        /// </summary>
        private long _lTimerInterval=1000*60;
        private int _iSleepInterval=500;
        private bool _bReset=false;
        private bool _bDebugging=false;
        private string _sThreadName="";

        private readonly object _oTDoneLock = new object();
        private readonly object _oTActiveLock = new object();
        private readonly object _oTFireLock = new object();
        private readonly object _oTEventLock = new object();
        private readonly object _oTIntervalLock = new object();
        private readonly object _oTSleepLock = new object();
        private readonly object _oTDebugLock = new object();
        private readonly object _oTNameLock = new object();
        private readonly object _oTForcedLock = new object();
        private readonly object _oTReset = new object();
        
        private System.Threading.Thread m_tTimer;
        // Milliseconds since the type was first used; unlike TickCount it never wraps.
        private static readonly System.Diagnostics.Stopwatch _oClock = System.Diagnostics.Stopwatch.StartNew();

        public tTimerThread(string psThreadName)
        {
            _sThreadName=psThreadName;
        }

        /// <summary>
        /// Passing -1 for both keeps the current interval and sleep settings.
        /// </summary>
        public void StartTimer()
        {
            StartTimer(-1,-1);
        }

        /// <summary>
        /// An interval of 0 seconds gives 0 ms, which the TimerInterval setter ignores, so the
        /// previous interval stays; a sleep of 0 is accepted. An already running timer is stopped
        /// and waited on before the new thread starts.
        /// </summary>
        public void StartTimer(int piIntervalInSecs,int piSleepMillisecs)
        {
            if(TimerActive)
            {
                StopTimer();
            }

            if(piIntervalInSecs >= 0)
            {
                TimerInterval=1000*piIntervalInSecs;
            }
            if(piSleepMillisecs >= 0)
            {
                SleepInterval=piSleepMillisecs;
            }

            m_tTimer = new System.Threading.Thread(new System.Threading.ThreadStart(TimerProcess));

            // Set here, not in the thread, so a StopTimer right after this call is not cleared
            // when the thread starts; the thread then ends at once.
            TimerDone=false;
            Debug("START",true);
            m_tTimer.Start();
        }

        /// <summary>
        /// Blocks, checking every 200 ms, until the loop has ended. It must not be called from this
        /// timer's own event handlers, since the thread would then wait on itself. If the thread
        /// has not yet set TimerActive, the method returns at once and the thread exits on its
        /// first check.
        /// </summary>
        public void StopTimer()
        {
            Debug("STOP",true);

            TimerDone=true;

            while(TimerActive)
            {
                System.Threading.Thread.Sleep(200);
            }
            Debug("STOPPED",true);
        }
    

        public bool TimerActive
        {
            get
            {
                lock(_oTActiveLock)
                {
                    return _bTimerActive;
                }
            }
            set
            {
                lock(_oTActiveLock)
                {
                    _bTimerActive=value;
                }
            }
        }

        public bool TimerDone
        {
            get
            {
                lock(_oTDoneLock)
                {
                    return _bTimerDone;
                }
            }
            set
            {
                lock(_oTDoneLock)
                {
                    _bTimerDone=value;
                }
            }
        }

        public bool FireNow
        {
            get
            {
                lock(_oTFireLock)
                {
                    return _bFireNow;
                }
            }
            set
            {
                lock(_oTFireLock)
                {
                    _bFireNow=value;
                }
            }
        }

        public bool EventActive
        {
            get
            {
                lock(_oTEventLock)
                {
                    return _bEventActive;
                }
            }
            set
            {
                lock(_oTEventLock)
                {
                    _bEventActive=value;
                }
            }
        }

        public long TimerInterval
        {
            get
            {
                lock(_oTIntervalLock)
                {
                    return _lTimerInterval;
                }
            }
            set
            {
                lock(_oTIntervalLock)
                {
                    // Zero and negative values are ignored, so this setter only ever stores a
                    // positive interval.
                    if(value>0)
                    {
                        _lTimerInterval=value;
                    }
                }
            }
        }

        public int TimerIntervalSeconds
        {
            get
            {
                lock(_oTIntervalLock)
                {
                    // The cast applies before the division; for example, 90500 ms reads as 90.
                    return (int)_lTimerInterval / 1000;
                }
            }
            set
            {
                lock(_oTIntervalLock)
                {
                    _lTimerInterval=value*1000;
                }
            }
        }

        public int SleepInterval
        {
            get
            {
                lock(_oTSleepLock)
                {
                    return _iSleepInterval;
                }
            }
            set
            {
                lock(_oTSleepLock)
                {
                    _iSleepInterval=value;
                }
            }
        }

        public bool Debugging
        {
            get
            {
                lock(_oTDebugLock)
                {
                    return _bDebugging;
                }
            }
            set
            {
                lock(_oTDebugLock)
                {
                    _bDebugging=value;
                }
            }
        }

        /// <summary>
        /// True only while the handlers of an event started by FireNow are running.
        /// </summary>
        public bool ForcedEvent
        {
            get
            {
                lock(_oTForcedLock)
                {
                    return _bForcedEvent;
                }
            }
            set
            {
                lock(_oTForcedLock)
                {
                    _bForcedEvent=value;
                }
            }
        }

        public string ThreadName
        {
            get
            {
                lock(_oTNameLock)
                {
                    return _sThreadName;
                }
            }
            set
            {
                lock(_oTNameLock)
                {
                    _sThreadName=value;
                }
            }
        }
        /// <summary>
        /// When set, the next loop pass restarts the countdown from that moment and clears the
        /// flag.
        /// </summary>
        public bool ResetTimer
        {
            get
            {
                lock(_oTReset)
                {
                    return _bReset;
                }
            }
            set
            {
                lock(_oTReset)
                {
                    _bReset=value;
                }
            }
        }

        private void TimerProcess()
        {
            // The due time is an absolute Stopwatch reading. A FireNow set before the thread
            // started is cleared here and does not fire.
            long thisTimerMS=_oClock.ElapsedMilliseconds + TimerInterval;  
            FireNow=false;

            // The loop also continues while FireNow is set, so a forced event requested just
            // before stopping still fires once.
            while(!TimerDone || FireNow)
            {

                // Set on every pass; StartThreads and StopTimer poll this flag.
                TimerActive=true;

                if(ResetTimer) 
                {
                    thisTimerMS=_oClock.ElapsedMilliseconds + TimerInterval;
                    ResetTimer=false;
                }

                if(_oClock.ElapsedMilliseconds >= thisTimerMS  || FireNow)
                {
                    // FireNow is copied and cleared before the handlers run, so a request made
                    // during an event produces one more event on a later pass.
                    bool bForcedEvent=FireNow;
                    ForcedEvent=bForcedEvent;
                    FireNow=false;

                    EventActive=true;

                    if(PreTimerEvent != null)
                    {
                        PreTimerEvent();
                    }

                    if(TimerEvent != null)
                    {
                        Debug("Fire");
                        TimerEvent();
                        Debug("Done");
                    }

                    // EventActive covers the Pre and main events but is cleared before
                    // PostTimerEvent.
                    EventActive=false;

                    if(PostTimerEvent != null)
                    {
                        PostTimerEvent();
                    }

                    // A forced event restarts the full interval from now. A scheduled event moves
                    // the due time forward by whole intervals until it is past now, so missed
                    // ticks are dropped rather than replayed. With a 60000 ms interval, a due time
                    // of 60000 and handlers ending at 185000, the next due time is 240000.
                    if(bForcedEvent) 
                    { 
                        Debug("Forced",true);
                        thisTimerMS=_oClock.ElapsedMilliseconds + TimerInterval;
                    }
                    else
                    {
                        while(thisTimerMS<=_oClock.ElapsedMilliseconds)
                        {
                            thisTimerMS=thisTimerMS+TimerInterval;
                        }
                    }
                    ForcedEvent=false;
                }

                System.Threading.Thread.Sleep(SleepInterval);
                // DoEvents processes any pending Windows messages for this thread between polls.
                System.Windows.Forms.Application.DoEvents();

            }
            TimerActive=false;
            FireNow=false;
        }

        private void Debug(string psText)
        {
            Debug(psText,false);
        }

        private void Debug(string psText,bool force)
        {
            // The force argument logs whatever the Debugging setting is; start and stop messages
            // use it.
            if(Debugging | force)
            {
                GenLib.Utils.Log.Add(psText,"tTimerThread-" + ThreadName);
            }
        }
    }
}
