/*
 * Lets code tell every subscribed handler that lists changed by calling ListsChanged; with no
 * subscriber the call does nothing.
 */
namespace RMSLib.App
{
    public static class aEvents
    {
        public delegate void OnListsChangedDelegate();
        public static event OnListsChangedDelegate OnListsChanged;

        public static void ListsChanged()
        {
            if (OnListsChanged != null) OnListsChanged();
        }
    }
}
