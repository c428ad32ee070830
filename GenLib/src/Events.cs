/*
 * Writes the shutdown to the day's log first, then has Windows Forms end its message loops and
 * close the program's windows.
 */
namespace GenLib
{
    public static class Events
    {
        /// <summary>
        /// Closes the program nicely.
        /// </summary>
        public static void OnApplicationClose()
        {
            GenLib.Utils.Log.Add("Closing the application.", "Events");
            System.Windows.Forms.Application.Exit();
        }
    }
}
