/*
 * Owns the application's four shared timer threads (GPS, queue, UI message and correction) as
 * static tTimerThread instances, and starts or stops them together. StartThreads runs a one-time
 * setup, then starts each timer with settings from Config and waits until its thread reports
 * active, so callers return with the threads running. StopThreads blocks until each thread has
 * ended. StopThreadsAsync only signals them and returns at once.
 */
namespace GenLib.Threads
{
    public class tThreads
    {
        private static readonly string LogSource = "tThreads";

        /// <summary>
        /// Called only under _oLock from StartThreads, so it runs once per process; it turns off
        /// per-tick logging for three of the timers.
        /// </summary>
        private static void Initiate()
        {
            GenLib.Utils.Log.Add("Initiate....", LogSource);
            GenLib.Utils.Debug.Clear();

            _bInitiated = true;

            // Disable debugging
            GPSThread.Debugging = false;            
            QueueThread.Debugging = false;
            UIMsgThread.Debugging = false;
        }

        private static readonly object _oLock = new object();

        public static void StartThreads()
        {
            GenLib.Utils.Log.Add("StartThreads....", LogSource);
            // The lock keeps two callers from starting timers at the same time. A second call
            // restarts each timer, because StartTimer stops an active one first.
            lock (_oLock)
            {
                if (!_bInitiated)
                {
                    Initiate();
                }
                
                GenLib.Utils.Log.Add("Starting GPSThread...", LogSource);
                // The interval comes from Config in seconds and the poll sleep is 500 ms. The wait
                // loop relies on the timer thread setting TimerActive on its first pass.
                GPSThread.StartTimer(Config.Vars.GPSInterval,500);
                while(!GPSThread.TimerActive)
                {
                    System.Threading.Thread.Sleep(50);
                }

                GenLib.Utils.Log.Add("Starting QueueThread...", LogSource);
                QueueThread.StartTimer(Config.Vars.QueueInterval,500);

                GenLib.Utils.Log.Add("Starting UIMsgThread...", LogSource);
                UIMsgThread.StartTimer(1, 500);
                // The queue and UI message threads are started back to back and then awaited
                // together; the UI message thread checks every second.
                while(!QueueThread.TimerActive || !UIMsgThread.TimerActive)
                {
                    System.Threading.Thread.Sleep(50);
                }

                //Only start the Correction Thread
                //  if mod is a positive value
                if (Config.Vars.ModMin > 0)
                {
                    GenLib.Utils.Log.Add("Starting CorrectionThread...", LogSource);
                    // The correction timer polls every 1500 ms instead of 500.
                    CorrectionThread.StartTimer(Config.Vars.Correction_Thread_Period,1500);
                    while (!CorrectionThread.TimerActive)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
                
            }
            GenLib.Utils.Log.Add("StartThreads done.", LogSource);
        }
        public static void StopThreads()
        {
            GenLib.Utils.Log.Add("StopThreads.", LogSource);
            tQueue.QueueAbort=true;

            GenLib.Utils.Log.Add("Stopping QueueThread...", LogSource);
            // Each StopTimer below blocks until that thread has left its loop, so the threads end
            // one after another in this order.
            QueueThread.StopTimer();

            GenLib.Utils.Log.Add("Stopping GPSThread...", LogSource);
            GPSThread.StopTimer();

            GenLib.Utils.Log.Add("Stopping UIMsgThread...", LogSource);
            UIMsgThread.StopTimer();

            if (Config.Vars.ModMin > 0)
            {
                GenLib.Utils.Log.Add("Stopping CorrectionThread...", LogSource);
                CorrectionThread.StopTimer();
            }

            GenLib.Utils.Log.Add("StopThreads done.", LogSource);
        }

        public static void StopThreadsAsync()
        {
            GenLib.Utils.Log.Add("StopThreadsAsync", LogSource);
            GenLib.Utils.Log.Add("Stopping QueueThread...", LogSource);
            tQueue.QueueAbort=true;
            // Setting TimerDone only asks each loop to end at its next check, after its current
            // sleep or event. Nothing here waits, and a pending FireNow still gets one last event.
            QueueThread.TimerDone=true;

            GenLib.Utils.Log.Add("Stopping GPSThread...", LogSource);
            GPSThread.TimerDone=true;

            GenLib.Utils.Log.Add("Stopping UIMsgThread...", LogSource);
            UIMsgThread.TimerDone=true;

            if (Config.Vars.ModMin > 0)
            {
                GenLib.Utils.Log.Add("Stopping CorrectionThread...", LogSource);
                CorrectionThread.TimerDone = true;
            }

            GenLib.Utils.Log.Add("StopThreadsAsync done.", LogSource);
        }


        /// <summary>
        /// Each thread property has its own lock object, so reads and writes of one reference never
        /// wait on another's.
        /// </summary>
        public static tTimerThread QueueThread
        {
            get
            {
                lock(_oQLock)
                {
                    return _ttQueue;
                }
            }
            set
            {
                lock(_oQLock)
                {
                    _ttQueue=value;
                }
            }
        }
    
        public static tTimerThread UIMsgThread
        {
            get
            {
                lock(_oUIMsgLock)
                {
                    return _ttUIMsg;
                }
            }
            set
            {
                lock(_oUIMsgLock)
                {
                    _ttUIMsg=value;
                }
            }
        }

        public static tTimerThread GPSThread
        {
            get
            {
                lock(_oGPSLock)
                {
                    return _ttGPS;
                }
            }
            set
            {
                lock(_oGPSLock)
                {
                    _ttGPS=value;
                }
            }
        }

        public static tTimerThread CorrectionThread
        {
            get
            {
                lock (_oCLock)
                {
                    return _ttCorrection;
                }
            }
            set
            {
                lock (_oCLock)
                {
                    _ttCorrection = value;
                }
            }
        }

        private static tTimerThread _ttGPS = new tTimerThread("G");
        private static readonly object _oGPSLock= new object();

        private static tTimerThread _ttQueue = new tTimerThread("Q");
        private static readonly object _oQLock= new object();
    
        private static tTimerThread _ttUIMsg = new tTimerThread("U");
        private static readonly object _oUIMsgLock = new object();

        private static tTimerThread _ttCorrection = new tTimerThread("C");
        private static readonly object _oCLock = new object();

        private static bool _bInitiated=false;
    
    }
}
