using System.IO;

namespace GenLib.Utils
{
    /// <summary>
    /// Automates console input/output using asynchronous I/O.
    /// </summary>
    public class ConsoleAutomator : ConsoleAutomatorBase, IConsoleAutomator
    {
        /// <summary>
        /// Initializes the <see cref="ConsoleAutomator"/> towards a specified console.
        /// </summary>
        /// <param name="standardInput">The console's input stream.</param>
        /// <param name="standardOutput">The console's output stream.</param>
        public ConsoleAutomator(StreamWriter standardInput, StreamReader standardOutput)
        {
            this.StandardInput = standardInput;
            this.StandardOutput = standardOutput;
        }

        /// <summary>
        /// Starts automating the attached console.
        /// </summary>
        public void StartAutomate()
        {
            // Clears the stop flag before reading starts, so automation can be started again after
            // a stop.
            this.stopAutomation = false;
            this.BeginReadAsync();
        }

        /// <summary>
        /// Stop automating the attached console.
        /// </summary>
        public void StopAutomation()
        {
            // Stopping only raises the base notification. StartAutomate resets the flag on the
            // next start.
            this.OnAutomationStopped();
        }
    }
}
