/*
 * Deletes files older than a per-folder age limit in the background of a WinForms application. The
 * singleton hooks Application.Idle, and at most once every ten minutes the idle handler starts a
 * BackgroundWorker. The worker scans each registered folder at most once a day, keeps the stale
 * files in a per-folder list, and deletes from that list in time-boxed batches over later runs.
 * SetFolder fills the shared folder map that the worker reads.
 */
namespace GenLib.Utils
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// This class is used to remove files older than specified days in specified folders that match certain patterns
    /// </summary>
    public class FileCleaner
    {
        /// <summary>
        /// A singleton pattern class
        /// </summary>
        private static FileCleaner _instance;
        private BackgroundWorker m_worker;
        private Dictionary<string, FolderToClean> m_folders = new Dictionary<string, FolderToClean>();
        private static readonly string LogSource = "FileCleaner";
        /// <summary>
        /// The minimum gap between two idle-triggered cleanup runs.
        /// </summary>
        private TimeSpan m_interval = new TimeSpan(0, 10, 0);
        /// <summary>
        /// MinValue makes the first idle event after creation start a run.
        /// </summary>
        private DateTime m_lastClearUp = DateTime.MinValue;

        /// <summary>
        /// The constructor is private, so Instance is the only way to get an object, and creating
        /// it is what starts the cleaning.
        /// </summary>
        private FileCleaner()
        {
            Application.Idle += new EventHandler(Application_Idle);
        }

        ~FileCleaner()
        {
            Application.Idle -= new EventHandler(Application_Idle);
        }

        public static FileCleaner Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FileCleaner();
                }
                return _instance;
            }
        }

        public void SetFolder(string path, string pattern, int days)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            // Files are removed when they are older than this many days, so the limit must be at
            // least 1.
            if (days <= 0)
            {
                throw new ArgumentOutOfRangeException("days");
            }

            if (!string.IsNullOrEmpty(pattern))
            {
                pattern = pattern.Trim();
            }

            path = Path.GetFullPath(path);

            // The key joins the full path and the trimmed pattern, so calling again with the same
            // folder and pattern only changes its days.
            string key = path + pattern;
            FolderToClean fc;
            m_folders.TryGetValue(key, out fc);
            if (fc == null)
            {
                fc = new FolderToClean();
                fc.FullPath = path;
                m_folders.Add(key, fc);
            }
            fc.Pattern = pattern;
            fc.Days = days;

            Log.Add(string.Format("Files older than {0} days will be removed in folder \"{1}\", Pattern:\"{2}\"", days, path, pattern), LogSource);
        }

        public void SetFolder(string path, int days)
        {
            SetFolder(path, null, days);
        }

        private void Application_Idle(object sender, EventArgs e)
        {
            // Idle events that arrive within the interval of the last start return at once.
            if (DateTime.Now - m_lastClearUp < m_interval)
            {
                return;
            }
            // Set before the busy check, so a run that is still going when the interval ends
            // pushes the next attempt out by another full interval.
            m_lastClearUp = DateTime.Now;
            if (m_worker == null)
            {
                m_worker = new BackgroundWorker();
                m_worker.DoWork += new DoWorkEventHandler(m_worker_DoWork);
            }
            if (m_worker.IsBusy)
            {
                return;
            }
            m_worker.RunWorkerAsync();
        }

        /// <summary>
        /// For each existing folder, it rescans only when the pending list is empty and the last
        /// scan is over a day old. It then deletes pending files for about 500 ms and drops the
        /// handled entries. Example: if 600 of 2,000 stale files are deleted within 500 ms, the
        /// other 1,400 wait for a later run, with no rescan.
        /// </summary>
        private void m_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Stopwatch sw = new Stopwatch();
            foreach (FolderToClean folder in m_folders.Values)
            {
                if (!Directory.Exists(folder.FullPath))
                {
                    continue;
                }

                Log.Add(string.Format("Cleaning \"{0}\\{1}\"...", folder.FullPath, folder.Pattern), LogSource);

                var indexesToBeRemoved = new List<int>();
                try
                {
                    DirectoryInfo di = new DirectoryInfo(folder.FullPath);
                    var timeSinceLastTimeCheck = DateTime.Now - folder.LastTimeChecked;
                    if (folder.ToBeRemoved.Count == 0 && timeSinceLastTimeCheck.TotalDays > 1)
                    {
                        sw.Reset(); sw.Start();
                        FileInfo[] files;
                        if (string.IsNullOrEmpty(folder.Pattern))
                        {
                            files = di.GetFiles();
                        }
                        else
                        {
                            // Only the top directory is cleaned; subfolders are left alone.
                            files = di.GetFiles(folder.Pattern, SearchOption.TopDirectoryOnly);
                        }
                        Log.Add(string.Format("Got {0} files, took {1}ms", files.Length, sw.ElapsedMilliseconds), LogSource);

                        var now = DateTime.Now;
                        for (int i = 0; i < files.Length; i++)
                        {
                            var file = files[i];
                            // Uses fractional elapsed time since the last write: with Days 7, a
                            // file written 7.5 days ago qualifies.
                            if ((now - file.LastWriteTime).TotalDays > folder.Days)
                            {
                                folder.ToBeRemoved.Add(file);
                            }
                        }

                        // Taken after the scan, which starts the one-day wait before the next
                        // rescan.
                        folder.LastTimeChecked = DateTime.Now;
                    }
                    else
                    {
                        Log.Add("No need to get file list.", LogSource);
                    }

                    Log.Add(string.Format("{0} files to be removed.", folder.ToBeRemoved.Count), LogSource);
                    sw.Reset(); sw.Start();
                    for (int i = 0; i < folder.ToBeRemoved.Count; i++)
                    {
                        var fi = folder.ToBeRemoved[i];
                        // A file that cannot be deleted now leaves the list too, so the list drains
                        // and the folder is scanned again later.
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch (Exception ex)
                        {
                            Log.Add(string.Format("Error occured:{0}", ex.Message), LogSource);
                        }
                        indexesToBeRemoved.Add(i);

                        // The time check comes after the index is recorded, so the file that
                        // crosses 500 ms still leaves the list.
                        if (sw.ElapsedMilliseconds > 500)
                        {
                            Log.Add("Taking too long, aborting.", LogSource);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Add(string.Format("Error occured:{0}", ex.Message), LogSource);
                }

                if (indexesToBeRemoved.Count > 0)
                {
                    // Going from the highest index down keeps the lower recorded indexes valid
                    // while entries are removed.
                    for (int i = indexesToBeRemoved.Count - 1; i >= 0; i--)
                    {
                        folder.ToBeRemoved.RemoveAt(indexesToBeRemoved[i]);
                    }
                    Log.Add(string.Format("Removed {0} files", indexesToBeRemoved.Count), LogSource);
                }
            }
        }

        /// <summary>
        /// ToBeRemoved carries stale files between worker runs, and a LastTimeChecked of MinValue
        /// forces a scan on the first run.
        /// </summary>
        private class FolderToClean
        {
            public string FullPath;
            public string Pattern;
            public int Days;
            public List<FileInfo> ToBeRemoved = new List<FileInfo>();
            public DateTime LastTimeChecked = DateTime.MinValue;

        }
    }
}
