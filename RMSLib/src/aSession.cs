/*
 * Static store for a driver session. Login and route values live in a hashtable keyed by name.
 * Before each write they are mirrored into a "variables" table, which sits beside the app's data
 * tables in one DataSet. That DataSet is saved as XML plus a schema file, and the previous XML is
 * kept as a backup. Saves write a copy of the DataSet on a BackgroundWorker, and a save asked for
 * while one is running is rerun when it ends. Restore reads the schema and the main file, or else
 * the backup, and then rebuilds the hashtable from the variables table; Clear empties memory and
 * can delete the files.
 */
using System;
using System.Data;
using GenLib.Utils;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Xml;
using GenLib;
using RMSLib.AppData;

namespace RMSLib.App
{
    public static class aSession
    {
        static readonly string LogSource = "aSession";

        /// <summary>
        /// Main XML, its schema, and the previous main XML, which each save moves aside before
        /// writing.
        /// </summary>
        static string
            _sXmlFile = GenLib.Utils.General.DataPath + "session.xml.txt",
            _sXsdFile = GenLib.Utils.General.DataPath + "session.xsd.txt",
            _sXmlBakFile = GenLib.Utils.General.DataPath + "session.bak.xml.txt";
        /// <summary>
        /// Values are mostly strings, but AddJobNumber is stored as an int and restored values are
        /// whatever the data table held. That is why every getter goes through GetVariable and
        /// ToString.
        /// </summary>
        static Hashtable _variables = new Hashtable();
        static DataSet _dsSession = null;
        static DataTable _dtVariables = null;
        // Credentials that the log shows only as "***".
        static readonly string[] _secretVariables = { "SKey", "PIN", "WastedgePassword" };

        class SaveSessionArgs
        {
            public bool WriteSchema;
            public DataSet SessionData;
        }
        /// <summary>
        /// Remembers only the WriteSchema flag of the latest save that arrived while the worker was
        /// busy. SessionData stays unset because the rerun makes a fresh copy.
        /// </summary>
        static SaveSessionArgs _lastMissedSaveSessionArg = null;

        public delegate void OnClearDelegate();
        public static event OnClearDelegate OnClear;

        static BackgroundWorker _saveSessionWorker;

        public static void SetQueue()
        {
            SetQueue(false);
        }

        /// <summary>
        /// Passes the session key as it is at this moment, so a key set later needs another call.
        /// </summary>
        public static void SetQueue(bool ignoreServerResponse)
        {
            GenLib.Threads.tQueue.SessionKey = SessionKey;
            GenLib.Threads.tQueue.IgnoreServerResponse = ignoreServerResponse;
        }

        static DataTable VariablesDataTable
        {
            get
            {
                // Built once with two columns that have no explicit type. RefreshVariablesDT fills
                // it from the hashtable and RefreshVariables reads it back.
                if (_dtVariables == null)
                {
                    _dtVariables = new DataTable("variables");
                    _dtVariables.Columns.Add("varname");
                    _dtVariables.Columns.Add("varvalue");
                }
                return _dtVariables;
            }
        }

        static DataSet SessionDataSet
        {
            get
            {
                // Built once from the app's shared tables plus the variables table. The schema
                // file therefore describes these twelve tables, and reading into this set fills
                // the app tables directly.
                if (_dsSession == null)
                {
                    _dsSession = new DataSet("session");
                    _dsSession.Tables.Add(AppVars.dataBins.DataTable);
                    _dsSession.Tables.Add(AppVars.dataFuel.DataTable);
                    _dsSession.Tables.Add(AppVars.dataMsgDispatch.DataTable);
                    _dsSession.Tables.Add(AppVars.dataMsgTruck.DataTable);
                    _dsSession.Tables.Add(AppVars.dataStops.DataTable);
                    _dsSession.Tables.Add(AppVars.dataTip.DataTable);
                    _dsSession.Tables.Add(AppVars.dataBinsOnBoard.DataTable);
                    _dsSession.Tables.Add(AppVars.dataTipLocations.DataTable);
                    _dsSession.Tables.Add(AppVars.dataSections.DataTable);
                    _dsSession.Tables.Add(AppVars.dataNotes.DataTable);
                    _dsSession.Tables.Add(AppVars.BinItems.DataTable);
                    _dsSession.Tables.Add(VariablesDataTable);
                }
                return _dsSession;
            }
        }
        static void RefreshVariablesDT()
        {
            // Rebuilds the table wholesale from the hashtable, so keys removed from the hashtable
            // also vanish from the next saved file.
            VariablesDataTable.Clear();
            foreach (string key in _variables.Keys)
            {
                // The password is written encrypted; RefreshVariables decrypts it.
                object value = key == "WastedgePassword" ? EncryptionManagement.EncryptToBase64(_variables[key].ToString()) : _variables[key];
                VariablesDataTable.Rows.Add(new object[] { key, value });
            }
            // Marks the rebuilt rows as unchanged instead of added.
            VariablesDataTable.AcceptChanges();
        }
        public static bool SaveSession()
        {
            return SaveSession(false);
        }

        /// <summary>
        /// Rotates numbered snapshots before writing: with iMaxVersion 3, 003 is deleted, 002
        /// becomes 003, 001 becomes 002, and the session in memory is written as the new 001.
        /// </summary>
        public static void StoreVersion()
        {
            int iMaxVersion = 3; // saves limited number of sessions
            try
            {
                // The save runs in the background, so the new 001 below is written from the
                // session in memory rather than copied from the file being saved.
                SaveSession();
                // Counting down matters. Moving 001 first would find 002 still present, the Move
                // would throw, and the catch would skip the new snapshot.
                for (int n = iMaxVersion; n >= 1; --n)
                {
                    string sFile = GenLib.Utils.General.DataPath + "session." + n.ToString("000") + ".xml.txt";
                    if (File.Exists(sFile))
                    {
                        if (n == iMaxVersion)
                            File.Delete(sFile);
                        else
                            File.Move(sFile, GenLib.Utils.General.DataPath + "session." + (n + 1).ToString("000") + ".xml.txt");
                    }
                }

                // This write runs on the calling thread from the live set, and no schema is
                // written alongside it.
                SessionDataSet.WriteXml(GenLib.Utils.General.DataPath + "session.001.xml.txt");
            }
            catch (Exception ex)
            {
                GenLib.Utils.Log.Add(ex.Message, "Save Session Version");
            }
        }

        public static bool SaveSession(bool pbWriteSchema)
        {
            // An empty hashtable, as after Clear, means nothing is written and false is returned,
            // so the files on disk are left as they were.
            if (_variables.Count == 0)
                return false;

            // update variables dt for session
            RefreshVariablesDT();

            // The worker and its handlers are created once and reused by every later save.
            if (_saveSessionWorker == null)
            {
                _saveSessionWorker = new BackgroundWorker();
                _saveSessionWorker.DoWork += new DoWorkEventHandler(DoSaveSession);
                _saveSessionWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            }

            // A busy worker means false is returned, yet the request is not lost: the completion
            // handler reruns it.
            if (_saveSessionWorker.IsBusy)
            {
                _lastMissedSaveSessionArg = new SaveSessionArgs();
                _lastMissedSaveSessionArg.WriteSchema = pbWriteSchema;

                GenLib.Utils.Log.Add("A missed saving session call.", "Session");
                return false;
            }

            // This call starts a save itself, so any pending rerun is dropped.
            _lastMissedSaveSessionArg = null;

            // prepare data for save session worker
            SaveSessionArgs saveSessionArg = new SaveSessionArgs();
            saveSessionArg.WriteSchema = pbWriteSchema;
            // make a copy of session data so the save will not get effected by any instant data update
            saveSessionArg.SessionData = SessionDataSet.Copy();

            // True only means the write started on the worker; errors in it are logged, not
            // returned.
            _saveSessionWorker.RunWorkerAsync(saveSessionArg);

            return true;
        }

        static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The rerun happens once the worker has finished, so it is started rather than
            // deferred again. It copies the data as it is now, which takes in changes made since
            // the missed call.
            if (_lastMissedSaveSessionArg != null)
            {
                GenLib.Utils.Log.Add("There was a missed saving session call.", "Session");
                SaveSession(_lastMissedSaveSessionArg.WriteSchema);
            }
        }

        static void DoSaveSession(object sender, DoWorkEventArgs e)
        {
            GenLib.Utils.Log.Add("Saving session...", "Session");

            SaveSessionArgs saveSessionArgs = e.Argument as SaveSessionArgs;

            try
            {
                // The old backup is deleted and the current main file becomes the backup before
                // the new one is written. If the write then fails, Restore can still fall back to
                // the last complete file.
                if (File.Exists(_sXmlBakFile))
                    File.Delete(_sXmlBakFile);
                if (File.Exists(_sXmlFile))
                    File.Move(_sXmlFile, _sXmlBakFile);

                // The schema is rewritten when asked for or when missing; otherwise the existing
                // file is kept, so schema changes need WriteSchema set.
                if (saveSessionArgs.WriteSchema && File.Exists(_sXsdFile))
                    File.Delete(_sXsdFile);
                if (saveSessionArgs.WriteSchema || !File.Exists(_sXsdFile))
                    saveSessionArgs.SessionData.WriteXmlSchema(_sXsdFile);

                saveSessionArgs.SessionData.WriteXml(_sXmlFile);

                GenLib.Utils.Log.Add("Saving session completed.", "Session");
            }
            catch (Exception ex)
            {
                // Failures are only logged and the worker still completes, so a pending rerun
                // still goes ahead.
                GenLib.Utils.Log.Add(
                    String.Format("Unable to save session, error:{0}",
                    ex.Message), "Session");
            }
        }
        public static bool CanRestore
        {
            // Matches what Restore needs: the schema plus either the main or the backup XML.
            get { return File.Exists(_sXsdFile) && (File.Exists(_sXmlFile) || File.Exists(_sXmlBakFile)); }
        }

        public static void Clear(bool pbClearFiles)
        {
            GenLib.Utils.Log.Add("Clearing...", LogSource);

            SessionKey = String.Empty;
            // Empties the rows of every app table in the session set, not just the variables.
            SessionDataSet.Clear();
            _variables.Clear();
            // Rebuilds the variables table from the now empty hashtable, so the table is empty
            // too.
            RefreshVariablesDT();

            ClearDefaultServiceInfo();

            // Memory is already cleared at this point, so a failed delete is logged and OnClear is
            // still raised.
            if (pbClearFiles)
            {
                GenLib.Utils.Log.Add("Clearing files...", LogSource);
                try
                {
                    if (File.Exists(_sXmlBakFile))
                        File.Delete(_sXmlBakFile);
                    if (File.Exists(_sXmlFile))
                        File.Delete(_sXmlFile);
                    if (File.Exists(_sXsdFile))
                        File.Delete(_sXsdFile);
                }
                catch (Exception ex)
                {
                    GenLib.Utils.Log.Add(
                        String.Format("Unable to clear session files: {0}",
                        ex.Message),
                        LogSource);
                }
            }
            if (OnClear != null) OnClear();
            GenLib.Utils.Log.Add("Clear done.", LogSource);
        }

        static string GetVariable(string sVarName)
        {
            // A missing name gives an empty string, which the getters below treat as their
            // default.
            if (_variables.ContainsKey(sVarName))
                return _variables[sVarName].ToString();
            return String.Empty;
        }

        static void RefreshVariables()
        {
            _variables.Clear();
            foreach (DataRow dr in VariablesDataTable.Rows)
            {
                // Restored values are stored as read from the XML, the password decrypted, so the
                // getters convert them to strings again through GetVariable.
                _variables[dr["varname"]] = dr["varname"].ToString() == "WastedgePassword" ? EncryptionManagement.DecryptFromBase64(dr["varvalue"].ToString()) : dr["varvalue"];
            }
        }

        public static DateTime LoginTime
        {
            get
            {
                // Stored with the sortable "s" pattern, which TryParse reads back; a missing or
                // unreadable value gives DateTime.MinValue.
                string s = GetVariable("LoginTime");
                DateTime dt = DateTime.MinValue;
                DateTime.TryParse(s, out dt);
                return dt;
            }
            set
            {
                _variables["LoginTime"] = value.ToString("s");
                GenLib.Utils.Log.Add(String.Format("Set LoginTime={0}", _variables["LoginTime"]), LogSource);
            }
        }
        public static bool HasLoggedIn
        {
            get { return !String.IsNullOrEmpty(SessionKey); }
        }

        /// <summary>
        /// Held outside the variables, so it is neither saved nor restored, and Clear leaves it
        /// unchanged.
        /// </summary>
        public static bool HasActiveSession { get; set; }

        public static string SessionKey
        {
            get
            {
                return GetVariable("SKey");
            }
            // Within this class only Clear calls this setter. StoreLoginDetail writes the "SKey"
            // entry directly when the login data carries it.
            private set
            {
                _variables["SKey"] = value;
                GenLib.Utils.Log.Add(String.Format("Set SKey={0}", String.IsNullOrEmpty(value) ? String.Empty : "***"), LogSource);
            }
        }


        public static string CompanyId
        {
            get
            {
                return GetVariable("CompanyId");
            }
            internal set
            {
                _variables["CompanyId"] = value;
                GenLib.Utils.Log.Add(String.Format("Set CompanyId={0}", _variables["CompanyId"]), LogSource);
            }
        }

        public static string OwnerId
        {
            get
            {
                return GetVariable("OwnerId");
            }
            internal set
            {
                _variables["OwnerId"] = value;
                GenLib.Utils.Log.Add(String.Format("Set OwnerId={0}", _variables["OwnerId"]), LogSource);
            }
        }

        public static string WastedgeUserName
        {
            get
            {
                return GetVariable("WastedgeUserName");
            }
            internal set
            {
                _variables["WastedgeUserName"] = value;
                GenLib.Utils.Log.Add(String.Format("Set WastedgeUserName={0}", _variables["WastedgeUserName"]), LogSource);
            }
        }

        public static string WastedgePassword
        {
            get
            {
                return GetVariable("WastedgePassword");
            }
            internal set
            {
                // Kept as plain text in memory; only the variables table and the saved file hold
                // it encrypted.
                _variables["WastedgePassword"] = value;
                GenLib.Utils.Log.Add(String.Format("Set WastedgePassword={0}", String.IsNullOrEmpty(value) ? String.Empty : "***"), LogSource);
            }
        }

        public static string RouteNumber
        {
            get { return GetVariable("RteNo"); }
        }

        public static string ShiftNumber
        {
            get { return GetVariable("ShfNo"); }
        }

        public static bool CanResume
        {
            get
            {
                // True unless the stored text equals false.ToString(), so a missing value allows
                // resuming.
                return GetVariable("Resume") != false.ToString();
            }
            set
            {
                _variables["Resume"] = value.ToString();
            }
        }

        public static bool TruckNotEmpty
        {
            // Only the exact lowercase text "yes" counts.
            get { return GetVariable("TrNotEmp") == "yes"; }
        }

        public static string DriverID
        {
            get { return GetVariable("DrvId"); }
        }

        public static string TruckNumber
        {
            get { return GetVariable("VehNo"); }
        }

        public static string TruckPlateNumber
        {
            get { return GetVariable("Plate"); }
        }

        public static string DriverPIN
        {
            get { return GetVariable("PIN"); }
        }

        public static string DriverName
        {
            get { return GetVariable("DrName"); }
        }

        public static DateTime RouteDate
        {
            get { return GenLib.Utils.General.FromProgressDate(GetVariable("RteDt")); }
        }

        public static DateTime RunDate
        {
            get
            {
                string sRunDate = GetVariable("RD");
                // An empty value gives DateTime.MinValue, which RunDateOffset treats as having no
                // run date.
                if (String.IsNullOrEmpty(sRunDate))
                    return DateTime.MinValue;
                return GenLib.Utils.General.FromProgressDate(sRunDate);
            }
        }

        public static int RunDateOffset
        {
            get
            {
                // With a run date, this is the whole days from it to today, so a run date two days
                // back gives 2 and a future date gives a negative number. Without one, RDInc is
                // parsed, and text that does not parse leaves 0.
                int offset = 0;
                DateTime runDate = RunDate;
                if (runDate != DateTime.MinValue)
                    offset = (DateTime.Today.Subtract(runDate)).Days;
                else
                    int.TryParse(GetVariable("RDInc"), out offset);
                return offset;
            }
        }

        public static string StartOdometer
        {
            get { return GetVariable("Odom"); }
        }

        public static bool StartRunChecklistDone
        {
            // Stored as the text of a bool, so a missing value reads as false.
            get { return GetVariable("StartRunChecklistDone") == true.ToString(); }
            set { _variables["StartRunChecklistDone"] = value.ToString(); }
        }
        public static bool EndRunChecklistDone
        {
            get { return GetVariable("EndRunChecklistDone") == true.ToString(); }
            set { _variables["EndRunChecklistDone"] = value.ToString(); }
        }

        public static string JobNumber
        {
            get { return GetVariable("Job_No"); }
        }

        public static int GetNextJobNumber()
        {
            int number;
            // A missing or non-numeric value starts the count at 100000000, so the first call
            // returns 100000001. The number is kept as an int and reaches disk only with the next
            // save.
            if (!int.TryParse(GetVariable("AddJobNumber"), out number))
                number = 100000000;

            number++;
            _variables["AddJobNumber"] = number;
            return number;
        }

        public static void StoreLoginDetail(Hashtable pht, XmlLib xl)
        {
            Log.Add("Store Login Details ------- ", LogSource);
            foreach (String key in pht.Keys)
            {
                // Skips the CRC and QSize entries and stores every other value as a string. The
                // names in _secretVariables are logged as "***".
                if (key != "CRC" && key != "QSize")//skip checksum value
                {
                    _variables[key] = pht[key].ToString();
                    Log.Add(String.Format("\t{0}=\"{1}\"", key, Array.IndexOf(_secretVariables, key) >= 0 ? "***" : _variables[key]), LogSource);
                }
            }
            Log.Add("\t--- From XML --- ", LogSource);
            // The XML attributes are stored after the hashtable entries, so an attribute
            // overwrites an entry of the same name.
            foreach (XmlAttribute att in xl.GetXmlAttributeList())
            {
                if (att.Name != "ok")//skip ok value
                {
                    _variables[att.Name] = att.Value;
                    Log.Add(String.Format("\t{0}=\"{1}\"", att.Name, Array.IndexOf(_secretVariables, att.Name) >= 0 ? "***" : _variables[att.Name]), LogSource);
                }
            }
            Log.Add("Store Login Details ------- ", LogSource);
        }

        public static void StoreRouteDetail(XmlLib xl)
        {
            foreach (XmlAttribute att in xl.GetXmlAttributeList())
            {
                // Every attribute except "al" and "id" is stored as text, overwriting earlier
                // values, and nothing is logged.
                if (att.Name != "al" && att.Name != "id")//skip all and id
                    _variables[att.Name] = att.Value;
            }
        }

        /// <summary>
        /// Prefers the main file and falls back to the backup; both need the schema. A main file
        /// that fails to parse is logged and the backup is tried; a failure there returns false.
        /// </summary>
        public static bool Restore()
        {
            try
            {
                // The main file is tried first; if it is missing or throws, control falls through
                // to the backup.
                if (File.Exists(_sXmlFile) && File.Exists(_sXsdFile))
                {
                    try
                    {
                        SessionDataSet.ReadXmlSchema(_sXsdFile);
                        SessionDataSet.ReadXml(_sXmlFile);
                        RefreshVariables();
                        // After loading, bin locations are recomputed and list listeners are told
                        // that the data changed.
                        AppVars.dataBins.ResetBOBLocations();
                        RMSLib.App.aEvents.ListsChanged();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // A save that failed midway leaves a partial main file; what it read is
                        // dropped before the backup is read.
                        GenLib.Utils.Log.Add(ex.Message, "Unable to restore session from the main file");
                        SessionDataSet.Clear();
                    }
                }
                // A throw here is caught by the outer handler, and Restore then returns false.
                if (File.Exists(_sXmlBakFile) && File.Exists(_sXsdFile))
                {
                    SessionDataSet.ReadXmlSchema(_sXsdFile);
                    SessionDataSet.ReadXml(_sXmlBakFile);
                    RefreshVariables();
                    AppVars.dataBins.ResetBOBLocations();
                    RMSLib.App.aEvents.ListsChanged();
                    return true;
                }
            }
            catch (Exception ex)
            {
                GenLib.Utils.Log.Add(ex.Message, "Unable to restore session");
            }
            return false;
        }

        /// <summary>
        /// Defaults taken from the first job not created on the device. They are cached until Clear
        /// resets them.
        /// </summary>
        static string _defaultServiceType = string.Empty;
        static string _defaultContainerType = string.Empty;
        static string _defaultContainerDesc = string.Empty;
        static bool _defaultServiceTypeReady = false;

        static void ClearDefaultServiceInfo()
        {
            _defaultServiceType = string.Empty;
            _defaultContainerType = string.Empty;
            _defaultContainerDesc = string.Empty;
            _defaultServiceTypeReady = false;
            GenLib.Utils.Logger.Info(LogSource, String.Format("Default service info is cleared."));
        }

        public static void ApplyDefaultServiceInfo(dStopsRow dsr)
        {
            // The table is searched only while nothing is cached, so a search that finds no such
            // job is repeated on the next call.
            if (!_defaultServiceTypeReady)
            {
                foreach (DataRow dr in AppVars.dataStops.DataTable.Rows)
                {
                    dStopsRow row = new dStopsRow(dr);
                    if (!row.CreatedByDevice)
                    {
                        _defaultServiceTypeReady = true;
                        _defaultServiceType = row.ServiceType;
                        _defaultContainerType = row.ContainerType;
                        _defaultContainerDesc = row.ContainerDesc;
                        GenLib.Utils.Logger.Info(LogSource, String.Format(
                            "Using the Service Type of job #{0} \"{1}\" as default.",
                            row.JobNumber, row.ServiceType));
                        break;
                    }
                }
            }
            if (!_defaultServiceTypeReady)
            {
                // Without a cached job, the service type falls back to the static list, and the
                // container fields get their current values, empty strings when nothing was found.
                dsr.ServiceType = dStaticList.GetFirstEPServiceType();
                GenLib.Utils.Logger.Info(LogSource, String.Format(
                    "No valid Service Type found in job list. Using \"{0}\" for now.", dsr.ServiceType));
            }
            else
            {
                dsr.ServiceType = _defaultServiceType;
            }
            dsr.ContainerType = _defaultContainerType;
            dsr.ContainerDesc = _defaultContainerDesc;
        }
    }
}
