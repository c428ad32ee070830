/*
 * Holds a first-in, first-out list of action and parameter string pairs, shared across threads
 * under one lock. Producers call Add, CheckMessages raises MessageAvailable when any pairs are
 * waiting, and handlers take them with PopMessage.
 */
namespace GenLib.Threads
{
    public class tUIMessage
    {
        public delegate void MessageAvailableDelegate();
        public static event MessageAvailableDelegate MessageAvailable;

        private static System.Collections.ArrayList _alMessages = new System.Collections.ArrayList();
        private static readonly object _oLock= new object();

        public static void DeleteAll()
        {
            lock (_oLock)
            {
                _alMessages.Clear();
            }
        }

        public static void Add(string psAction,string psParameter)
        {
            lock (_oLock)
            {
                _alMessages.Add(new object[] { psAction, psParameter });
            }
        }

        public static void CheckMessages()
        {
            bool bRaiseEvent = false;
            lock (_oLock)
            {
                if (_alMessages.Count > 0)
                {
                    bRaiseEvent = true;
                }
            }
            // The event is raised outside the lock, so other threads can add or pop while handlers
            // run; the list may be empty again by the time a handler calls PopMessage.
            if (bRaiseEvent)
            {
                if (MessageAvailable != null)
                {
                    MessageAvailable();
                }
            }
        }

        /// <summary>
        /// Removes the oldest pair. On an empty list it returns false and leaves both ref arguments
        /// unchanged.
        /// </summary>
        public static bool PopMessage(ref string psAction, ref string psParameter)
        {
            lock (_oLock)
            {
                if (_alMessages.Count > 0)
                {
                    object[] oParts = (object[])_alMessages[0];
                    psAction = (string)oParts[0];
                    psParameter = (string)oParts[1];

                    _alMessages.RemoveAt(0);

                    return true;
                }
                else return false;
            }
        }
    }

}
