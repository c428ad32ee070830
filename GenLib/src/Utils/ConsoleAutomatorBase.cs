/*
 * Reads a console's output in a chain of asynchronous reads. Each finished read raises
 * StandardInputRead with its text and starts the next read. An empty, failed or cancelled read
 * ends the chain through OnAutomationStopped. Setting stopAutomation makes the next finished read
 * end quietly without raising anything.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GenLib.Utils
{
    public interface IConsoleAutomator
    {
        StreamWriter StandardInput { get; }

        event EventHandler<ConsoleInputReadEventArgs> StandardInputRead;

        event EventHandler AutomationStopped;
    }

    /// <summary>
    /// Reads a console's output asynchronously, one StandardInputRead event a chunk, until the
    /// automation stops or the output ends.
    /// </summary>
    public abstract class ConsoleAutomatorBase
    {
        protected bool stopAutomation;

        // 1 while a read is pending; a start after a stop lets that read carry on.
        private int reading;

        public StreamWriter StandardInput { get; protected set; }

        protected StreamReader StandardOutput { get; set; }

        public event EventHandler<ConsoleInputReadEventArgs> StandardInputRead;

        public event EventHandler AutomationStopped;

        protected void BeginReadAsync()
        {
            // Only one read may be pending; a second call while one is running returns at once.
            if (Interlocked.Exchange(ref this.reading, 1) == 1)
            {
                return;
            }
            var buffer = new char[1024];
            this.StandardOutput.ReadAsync(buffer, 0, buffer.Length).ContinueWith(task =>
            {
                Interlocked.Exchange(ref this.reading, 0);
                if (this.stopAutomation)
                {
                    return;
                }
                // A faulted or cancelled read counts as 0 characters, so it stops the automation
                // just as the end of output does.
                int read = task.Status == TaskStatus.RanToCompletion ? task.Result : 0;
                if (read == 0)
                {
                    this.OnAutomationStopped();
                    return;
                }
                if (this.StandardInputRead != null)
                {
                    // The text is copied out of the buffer here, and each read has its own buffer,
                    // so the next read cannot overwrite it.
                    this.StandardInputRead(this, new ConsoleInputReadEventArgs(new string(buffer, 0, read)));
                }
                this.BeginReadAsync();
            });
        }

        protected virtual void OnAutomationStopped()
        {
            this.stopAutomation = true;
            if (this.AutomationStopped != null)
            {
                this.AutomationStopped(this, EventArgs.Empty);
            }
        }
    }
}
