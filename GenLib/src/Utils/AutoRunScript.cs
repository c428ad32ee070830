/*
 * Runs two optional batch files kept beside the executing assembly. RunOnce.bat is run and waited
 * for, then moved into a RunOnce.Done folder under a timestamped name so later calls no longer
 * find it. RunEverytime.bat is started on every call without waiting. CallBatchScript launches a
 * script through the shell with the script's own folder as the working directory, logs launch
 * failures instead of throwing, and hooks an Exited handler that logs the exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace GenLib.Utils
{
    public static class AutoRunScript
    {
        static readonly string LogSource = "AutoRunScript";
        static readonly string RunOnceFilename = "RunOnce.bat";
        static readonly string RunEverytimeFilename = "RunEverytime.bat";

        /// <summary>
        /// The order matters: RunOnce is waited for, so it finishes before RunEverytime starts.
        /// </summary>
        public static void RunScripts()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // See if RunOnce file exists
            string filename = Path.Combine(path, RunOnceFilename);
            Logger.Info(LogSource, string.Format("Checking {0}", filename));

            if (File.Exists(filename))
            {
                CallBatchScript(filename, string.Empty, true);
                
                // Move to done folder
                string doneFolderName = "./RunOnce.Done";
                if (!Directory.Exists(doneFolderName))
                    Directory.CreateDirectory(doneFolderName);

                // The name pattern is RunOnce.Done/RunOnce.bat_yyyy-MM-dd_HH-mm-ss.bat, so each
                // archived run keeps its own file. The move happens even when the run failed,
                // because CallBatchScript catches launch errors instead of throwing.
                string newFilename = string.Format("{0}/{1}_{2:yyyy-MM-dd_HH-mm-ss}.bat", doneFolderName, RunOnceFilename, DateTime.Now);
                Logger.Info(LogSource, string.Format("Moving {0} to {1}", RunOnceFilename, newFilename));
                File.Move(filename, newFilename);
                
            }
            else
            {
                Logger.Info(LogSource, string.Format("File not found: {0}", RunOnceFilename));
            }

            filename = Path.Combine(path, RunEverytimeFilename);
            Logger.Info(LogSource, string.Format("Checking {0}", filename));
            // There is no existence check here. A missing RunEverytime.bat makes Start throw
            // inside CallBatchScript, which logs the error and returns -1.
            CallBatchScript(filename, string.Empty, false);
            
        }


        /// <summary>
        /// UseShellExecute set to true lets the shell open the .bat by file association.
        /// EnableRaisingEvents must be true or the Exited handler never fires.
        /// </summary>
        public static int CallBatchScript(string batFilename, string arguments, bool wait)
        {
            Logger.Info(LogSource, string.Format("Running {0} {1}", batFilename, arguments));
            
            try
            {
                Process thisProcess = new Process();
                thisProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(batFilename);
                thisProcess.StartInfo.FileName = batFilename;
                thisProcess.StartInfo.Arguments = arguments;
                thisProcess.StartInfo.UseShellExecute = true;
				thisProcess.Exited += new EventHandler(thisProcess_Exited);
                thisProcess.EnableRaisingEvents = true;
                thisProcess.Start();
                
                if (wait)
                {
                    Logger.Info(LogSource, string.Format("Waiting {0} to exit...", batFilename));
                    thisProcess.WaitForExit();
                }
                return thisProcess.ExitCode;
            }
            catch (Exception ex)
            {
                // Likely to be file not found
                string s = string.Format("Error occurred when launching \"{0}\": {1}", batFilename, ex.Message);
                Logger.Info(LogSource, s);
            }
            return -1;
        }

		static void thisProcess_Exited(object sender, EventArgs e)
		{
            // An InvalidOperationException from reading the process properties is logged as an
            // error, so it does not escape this event handler.
            try
			{
				Process thisProcess = sender as Process;
                Logger.Info(LogSource, string.Format("{0} exited with code: {1}.", thisProcess.ProcessName, thisProcess.ExitCode));
			}
            catch (InvalidOperationException ex)
            {
                Logger.Error(LogSource, string.Format("Error occured: {0}", ex.Message));
            }
		}
    }
}
