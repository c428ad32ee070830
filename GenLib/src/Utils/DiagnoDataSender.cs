/*
 * Packs selected log folders into one zip and emails it as a diagnostic report. Callers register
 * folders with AddAttachments, which fills a map keyed by normalized folder path plus pattern.
 * SendAsync then builds the zip through PutAllAttachemntsInZip, attaches it to a message carrying
 * Subject and Description, and sends it over SMTP on a worker thread. Progress goes to Logger and
 * to StatusUpdated through OnStatusUpdated, and the InProgress flag makes a second SendAsync
 * return early while one send is running.
 */
namespace GenLib.Utils
{
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends diagnostic data as email
    /// </summary>
    public class DiagnoDataSender
    {
        /// <summary>
        /// A plain public delegate field rather than an event, so any holder can replace or invoke
        /// it. It is called with Loading steps, then with Info on success or Error on failure.
        /// </summary>
        public EventHandler<StatusMessageEventArgs> StatusUpdated;

        public DiagnoDataSender()
        {
            LogDate = DateTime.Today;
        }

        /// <summary>
        /// Description of the problem.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Id of the client.
        /// </summary>
        public string CompanyId { get; set; }

        public DateTime LogDate { get; set; }

        private static readonly string LogSource = "DiagnoDataSender";

        /// <summary>
        /// Logs the status first and then notifies the subscriber if one is set, so the status text
        /// is kept even when nothing listens.
        /// </summary>
        private void OnStatusUpdated(StatusMessageType type, string message)
        {
            Logger.Info(LogSource, string.Format("({0}): {1}", type, message));
            if (StatusUpdated != null)
            {
                StatusUpdated(this, new StatusMessageEventArgs(type, message));
            }
        }

        /// <summary>
        /// Cleared at the start of each SendAsync and set only when the send throws, so null after
        /// a finished send means success.
        /// </summary>
        public string LastError { get; private set; }

        public bool InProgress { get; private set; }

        public string Subject { get; set; }

        // path -> folderInfo
        private Dictionary<string, AttachmentFolder> m_folders = new Dictionary<string, AttachmentFolder>();

        public void AddAttachments(string path, string pattern)
        {
            AddAttachments(path, pattern, 0);
        }

        /// <summary>
        /// Add folder/files to be attached
        /// </summary>
        /// <param name="path">Folder path, e.g. "d:\Log\"</param>
        /// <param name="pattern">If null or empty, all files will be attached</param>
        public void AddAttachments(string path, string pattern, int days)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            if (days < 0)
            {
                throw new ArgumentOutOfRangeException("days");
            }

            if (!string.IsNullOrEmpty(pattern))
            {
                pattern = pattern.Trim();
            }

            // Normalizing to a full path ending in a backslash lets relative and absolute
            // spellings of the same folder share one key.
            path = Path.GetFullPath(path);
            if (!path.EndsWith("\\"))
            {
                path = path + "\\";
            }

            // The key is the folder plus the trimmed pattern, so a null pattern and an empty
            // pattern collide. Registering the same pair again only updates its days, while a
            // different pattern on the same folder adds a second entry.
            string key = path + pattern;
            AttachmentFolder info;
            m_folders.TryGetValue(key, out info);
            if (info == null)
            {
                info = new AttachmentFolder();
                info.FullPath = path;
                m_folders.Add(key, info);
            }
            info.Pattern = pattern;
            info.Days = days;

            Logger.Info(LogSource, string.Format("Files within {0} days will be attached in folder \"{1}\", Pattern:\"{2}\"", days, path, pattern));
        }

        /// <summary>
        /// Build an zip file containing all the items to be attached
        /// </summary>
        /// <returns>The zip file name, full path</returns>
        public string PutAllAttachemntsInZip()
        {
            // The name in the temp folder is always the same, so each call replaces the previous
            // zip.
            var zipfile = Path.Combine(Path.GetTempPath(), "DiagData.zip");
            if (File.Exists(zipfile))
            {
                File.Delete(zipfile);
            }

            // Several entries may share a folder, or match the same file through different
            // patterns; these sets keep each folder and each file in the zip once.
            Dictionary<string, bool> addedFolders = new Dictionary<string, bool>();
            Dictionary<string, bool> addedFiles = new Dictionary<string, bool>();

            using (var zip = new ZipFile(zipfile))
            {
                foreach (var folder in m_folders)
                {
                    string fp = folder.Value.FullPath;
                    if (!addedFolders.ContainsKey(fp))
                    {
                        zip.AddDirectoryByName(fp);
                        addedFolders[fp] = true;

                        Logger.Info(LogSource, string.Format("Adding folder \"{0}\".", fp));
                    }
                    // A missing pattern means all files. Directory.GetFiles throws if the folder
                    // does not exist, which aborts the whole zip; SendAsync turns that into
                    // LastError.
                    var pattern = string.IsNullOrEmpty(folder.Value.Pattern) ? "*" : folder.Value.Pattern;
                    // Age runs from now back to the last write time. For example, with Days 3, a
                    // file written 4 days ago is skipped and one written 2 days ago is kept.
                    foreach (var file in Directory.GetFiles(fp, pattern))
                    {
                        // A days limit of 0 attaches files of any age.
                        if (folder.Value.Days > 0 && (DateTime.Now - File.GetLastWriteTime(file)).TotalDays > folder.Value.Days)
                        {
                            continue;
                        }
                        if (!addedFiles.ContainsKey(file))
                        {
                            Logger.Info(LogSource, string.Format("Adding file \"{0}\" to folder \"{1}\".", file, fp));
                            // The second argument places the file inside an archive directory
                            // named after its source folder path, so files with the same name from
                            // different folders get separate entries.
                            zip.AddFile(file, fp);
                            addedFiles[file] = true;
                        }
                    }
                }
                zip.Save();
            }

            Logger.Info(LogSource, string.Format("Zip file generated: {0}", zipfile));
            return zipfile;
        }

        /// <summary>
        /// Returns without sending if a send is already running. Failures inside the send are
        /// logged, stored in LastError and reported as an Error status instead of being thrown to
        /// the caller.
        /// </summary>
        public async Task SendAsync()
        {
            if (InProgress)
            {
                Logger.Warn(LogSource, string.Format("Hasn't finished sending."));
                return;
            }

            LastError = null;
            InProgress = true;

            try
            {
                OnStatusUpdated(StatusMessageType.Loading, "Collecting data files...");
                var zipfile = PutAllAttachemntsInZip();

                OnStatusUpdated(StatusMessageType.Loading, "Building email...");
                using (var message = new MailMessage())
                {
                    using (var smtp = new SmtpClient())
                    {
                        message.From = new MailAddress("iwaste@vendor.example", "iWaste");
                        message.To.Add(new MailAddress("support@vendor.example", "Vendor Support"));
                        message.Bcc.Add(new MailAddress("developer@vendor.example", "Developer"));

                        message.Subject = Subject;
                        message.Body = string.Format(
@"Description: {0}",
                            Description);

                        // Disposing the message at the end of its using block also closes the zip
                        // file that this attachment opened, so the next PutAllAttachemntsInZip can
                        // delete it.
                        message.Attachments.Add(new Attachment(zipfile));

                        smtp.Port = 587;
                        smtp.Host = "email-smtp.ap-southeast-2.amazonaws.com";
                        smtp.EnableSsl = true;
                        smtp.UseDefaultCredentials = false;
                        // https://eu-central-1.console.aws.amazon.com/ses/home?region=eu-central-1#/smtp-settings
                        smtp.Credentials = new NetworkCredential("<smtp-username>", "<smtp-password>");
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;

                        OnStatusUpdated(StatusMessageType.Loading, "Sending email...");
                        // SmtpClient.Send blocks, so it runs on a thread-pool thread; the await
                        // keeps the message and the client undisposed until the send finishes.
                        await Task.Run(() => { smtp.Send(message); });

                        OnStatusUpdated(StatusMessageType.Info, "Email sent successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = string.Format("Error occurred: {0}", ex.Message);
                OnStatusUpdated(StatusMessageType.Error, LastError);
            }
            finally
            {
                // Cleared in finally so a failed send does not block later calls.
                InProgress = false;
            }
        }

        /// <summary>
        /// Adds each existing file at the archive root. It logs and skips missing files and files
        /// the zip rejects, so one bad file does not stop the rest.
        /// </summary>
        private void AddAttachment(ZipFile zip, params string[] files)
        {
            foreach (var file in files)
            {
                if (!File.Exists(file))
                {
                    Logger.Warn(LogSource, string.Format("File not found: {0}", file));
                    continue;
                }
                try
                {
                    Logger.Info(LogSource, string.Format("Adding attachment: {0}", file));
                    zip.AddFile(file);
                }
                catch (Exception ex)
                {
                    var message = string.Format("Failed to add attachment: {0}", ex.Message);
                    Logger.Error(LogSource, message);
                }
            }
        }

        /// <summary>
        /// One registered folder: FullPath ends with a backslash, Pattern may be null or empty, and
        /// Days 0 means any age.
        /// </summary>
        private class AttachmentFolder
        {
            public string FullPath;
            public string Pattern;
            public int Days;
            public List<FileInfo> Files = new List<FileInfo>();
            public DateTime LastTimeChecked = DateTime.MinValue;
        }

    } // class
}
