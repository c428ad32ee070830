/*
 * Turns readings from a DataProvider into weight events for scale models, one subclass per model.
 * The provider's text and binary events go to a virtual parse method in each model, which builds
 * WeightUpdatedEventArgs and calls OnWeightUpdated. OnWeightUpdated keeps LatestWeight, the
 * optional history queue and the PreviousWeight baseline, then pushes the reading into an Rx
 * subject that raises WeightUpdated at most once per second. Weight alerts, differences since the
 * baseline, and status changes passed through from the provider all share this per-scale state.
 * Connect and Disconnect attach and detach the provider handlers, and Dispose ends the sampling
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using GenLib.Periphery.DataSource;
using GenLib.Utils;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ErrorEventArgs = System.IO.ErrorEventArgs;

namespace GenLib.Periphery.Scale {
    /// <summary>
    /// Pairs a weight with the moment it was recorded; the one-argument constructor stamps the
    /// reading with DateTime.Now when it is built.
    /// </summary>
    public struct TimedWeightData {
        public readonly DateTime Time;
        public readonly WeightData Weight;

        public static TimedWeightData Zero {
            get { return _zero; }
        }

        public TimedWeightData(WeightData weight)
            : this(DateTime.Now, weight) {
        }

        public TimedWeightData(DateTime time, WeightData weight) {
            Time = time;
            Weight = weight;
        }

        public override string ToString() {
            return string.Format("{0}: {1}", Time, Weight);
        }

        /// <summary>
        /// Zero carries DateTime.MinValue, so it sorts before any real reading's time.
        /// </summary>
        private static TimedWeightData _zero = new TimedWeightData(DateTime.MinValue, WeightData.Zero);
    }

    /// <summary>
    /// Class ScaleDevice provides common functions of all scales like Elphinstone, Iconix, LoadRite, etc.
    /// </summary>
    public abstract class ScaleDevice : IPeripheryDevice {
        private static readonly string LogSource = "ScaleDevice";
        /// <summary>
        /// Passed with PayloadParseCompleted after every text or binary payload, whether or not it
        /// parsed.
        /// </summary>
        public class PayloadParseCompletedEventArgs : EventArgs {
            public readonly bool Succeed;
            public readonly string FailReason;
            public PayloadParseCompletedEventArgs(bool succ, string failReason) {
                Succeed = succ;
                FailReason = failReason;
            }
        }

        /// <summary>
        /// Readings pushed here and errors pushed into the next subject are sampled in the
        /// constructor, so bursts from the device turn into at most one event per second.
        /// </summary>
        Subject<WeightUpdatedEventArgs> m_weightUpdatedSub = new Subject<WeightUpdatedEventArgs>();
        Subject<ErrorEventArgs> m_errorOccurredSub = new Subject<ErrorEventArgs>();

        protected ScaleDevice() {
            
        }
        public string Id { get; set; }
        /// <summary>
        /// Subscribes to all four provider events right away, so readings can arrive before Connect
        /// is called; Connect later clears and re-adds the same handlers.
        /// </summary>
        public ScaleDevice(DataProvider dataProvider, string name) {
            if (dataProvider == null) {
                throw new ArgumentNullException("dataProvider");
            }

            Name = name;
            m_dataProvider = dataProvider;

            m_dataProvider.StatusChanged += m_dataProvider_StatusChanged;
            m_dataProvider.TextReceived += HandleTextDataReceived;
            m_dataProvider.BinaryDataReceived += HandleBinaryDataReceived;
            m_dataProvider.ErrorOccurred += m_dataProvider_ErrorOccurred;
            // Sample emits the newest reading seen in each one-second window and nothing for a
            // window with no readings, so WeightUpdated handlers miss the readings in between. The
            // callback runs on an Rx scheduler thread, and InvokeOnMainThread moves the handlers
            // to the main thread.
            m_weightUpdatedSub.Sample(TimeSpan.FromSeconds(1)).Subscribe(e => {
                CrashReporter.TrackEvent("Weight Updated");
                Logger.Info(LogSource, string.Format("Raising debounced WeightUpdated event, weight={0}", e.Weight.ToString()));
                WeightUpdated.InvokeOnMainThread(this, e);
                CheckWeightAlert(e);
            });
            m_errorOccurredSub.Sample(TimeSpan.FromSeconds(1)).Subscribe(e => {
                Logger.Info(LogSource, string.Format("Raising debounced ErrorOccurredSub event, weight={0}", e.ToString()));
                ErrorOccurred.InvokeOnMainThread(this, e);
            });
        }

        public bool VerboseLog {
            get { return m_dataProvider.VerboseLog; }
            set { m_dataProvider.VerboseLog = value; }
        }
        /// <summary>
        /// Logs the bytes as hex text only when the provider's verbose flag is on; both overloads
        /// return early otherwise.
        /// </summary>
        protected void VerboseLogOutput(string title, byte[] data) {
            if (VerboseLog == false) {
                return;
            }
            HexTextFormatter formatter = new HexTextFormatter();
            formatter.AppendData(data);
            Logger.Info(LogSource, string.Format("{0}\n{1}", title, formatter.GetText()));
        }
        protected void VerboseLogOutput(string message) {
            if (VerboseLog == false) {
                return;
            }
            Logger.Info(LogSource, message);
        }

        /// <summary>
        /// Every internal log message goes out through InternalLog on the main thread, unlike
        /// Logger, which writes the log directly.
        /// </summary>
        protected void RaiseInternalLog(string msg) {
            InternalLog.InvokeOnMainThread(this, new MessageEventArgs(msg));
        }
        public event EventHandler<MessageEventArgs> InternalLog;

        /// <summary>
        /// A warning or error happened.
        /// </summary>
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Sets the status to ErrorOccured, which raises StatusChanged at once, while ErrorOccurred
        /// itself passes through the one-second sampling subject.
        /// </summary>
        void m_dataProvider_ErrorOccurred(object sender, ErrorEventArgs e) {
            RaiseInternalLog(string.Format("Error: {0}", e.GetException().Message));

            Status = PeripheryDeviceStatus.ErrorOccured;
            m_errorOccurredSub.OnNext(e);
            // raise debounced error event
        }

        /// <summary>
        /// Copies the provider's status first, so the OnPort hooks that follow already see the new
        /// Status.
        /// </summary>
        void m_dataProvider_StatusChanged(object sender, StatusChangedEventArgs e) {
            Status = e.NewStatus;
            if (e.NewStatus == PeripheryDeviceStatus.Connected) {
                OnPortOpened();
            }
            else if (e.NewStatus == PeripheryDeviceStatus.Disconnecting) {
                OnPortClosing();
            }
            else if (e.NewStatus == PeripheryDeviceStatus.Disconnected) {
                OnPortClosed();
            }
            RaiseInternalLog(string.Format("Status changed to: {0}", Status));
        }

        #region Protected Interface
        /// <summary>
        /// Every text line goes to the model's ParseTextPayload; the result is always reported
        /// through OnParseCompleted, even on failure.
        /// </summary>
        void HandleTextDataReceived(object sender, TextReadyEventArgs e) {
            RaiseInternalLog(string.Format("Parsing \"{0}\"...", e.Text));
            string failReason;
            bool succeed = ParseTextPayload(e.Text, out failReason);
            OnParseCompleted(succeed, failReason);
            RaiseInternalLog(string.Format("Parse completed. Succ:{0}, FailReason:\"{1}\"...", succeed, failReason));
        }

        /// <summary>
        /// Base version accepts any text and does nothing; models override it to build weights and
        /// call OnWeightUpdated.
        /// </summary>
        protected virtual bool ParseTextPayload(string payload, out string failReason) {
            failReason = null;
            return true;
        }

        void HandleBinaryDataReceived(object sender, BinaryDataReadyEventArgs e) {
            string failReason;
            bool succeed = ParseBinaryPayload(e, out failReason);
            OnParseCompleted(succeed, failReason);
        }
        /// <summary>
        /// Base version marks the whole buffer as consumed by setting LengthParsed to its length,
        /// so the provider keeps no leftover bytes.
        /// </summary>
        protected virtual bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason) {
            failReason = null;
            args.LengthParsed = args.Data.Length;
            return true;
        }

        public event EventHandler<PayloadParseCompletedEventArgs> PayloadParseCompleted;
        /// <summary>
        /// Logs when the parse fails or leaves a non-empty reason; a reason of string.Empty with
        /// success, as Elphinstone returns, is not logged.
        /// </summary>
        void OnParseCompleted(bool succ, string failReason) {
            if (!succ || !string.IsNullOrEmpty(failReason)) {
                Logger.Info(LogSource, string.Format("Failed to parse payload: {0}", failReason));
            }

            PayloadParseCompletedEventArgs args = new PayloadParseCompletedEventArgs(succ, failReason);
            PayloadParseCompleted.InvokeOnMainThread(this, args);
        }
        private readonly DataProvider m_dataProvider;

        public ScaleType ScaleType { get; protected set; }

        public DataProvider DataProvider {
            get {
                return m_dataProvider;
            }
        }

        private bool m_PauseUpdate = false;
        public bool PauseUpdate {
            get { return m_PauseUpdate; }
            set { m_PauseUpdate = value; }
        }

        /// <summary>
        /// Set by ResetPreviousWeight and cleared when an underbody scale next records a stable
        /// changed reading as the new baseline.
        /// </summary>
        bool m_shouldRecapturePreviousWeight;
        public WeightData PreviousWeight { get; protected set; } = WeightData.Zero;

        /// <summary>
        /// Raised directly on the main thread, unlike WeightUpdated, which goes through the
        /// one-second sample.
        /// </summary>
        protected virtual void OnWeightAdded(WeightUpdatedEventArgs args) {
            Logger.Info(LogSource, string.Format("(MAJOR-EVENT) Weight added: {0}", args.Weight));
            CrashReporter.TrackEvent("Weight added");
            WeightAdded.InvokeOnMainThread(this, args);
        }
        public event EventHandler<WeightUpdatedEventArgs> WeightAdded;

        protected virtual void OnWeightSubtraced(WeightUpdatedEventArgs args) {
            Logger.Info(LogSource, string.Format("(MAJOR-EVENT) Weight subtracted: {0}", args.Weight));
            CrashReporter.TrackEvent("Weight subtracted");
            WeightSubtracted.InvokeOnMainThread(this, args);
        }
        public event EventHandler<WeightUpdatedEventArgs> WeightSubtracted;

        protected virtual void OnWeightUpdated(WeightUpdatedEventArgs args) {
            // A reading equal to the last amount in kg goes only to the weight alert check, whose
            // timers need the later readings. LatestWeight, the recapture of PreviousWeight and the
            // sampled event then see only changes.
            if (LatestWeight.Weight.AmountInKg == args.Weight.AmountInKg) {
                CheckWeightAlert(args);
                return;
            }
            String msg = string.Format("(MAJOR-EVENT) Weight Updated: {0}", args.Weight);

            Logger.Info(LogSource, msg);
            RaiseInternalLog(msg);
            // The LatestWeight setter also files the reading as the latest net or gross weight,
            // based on its WeightType.
            LatestWeight = new TimedWeightData(args.Weight);
            AppendHistory(args.Weight);
            if (VerboseLog) {
                Logger.Debug(LogSource, string.Format("Weight updated at {0:s}: {1}", LatestWeight.Time, LatestWeight.Weight));
            }
            // Motion readings are skipped, so the baseline after a reset is the first stable
            // reading. A scale that is not underbody keeps PreviousWeight at zero after a reset.
            if (IsUnderbodyScale && m_shouldRecapturePreviousWeight && !args.IsMotion) {
                PreviousWeight = args.Weight;
                m_shouldRecapturePreviousWeight = false;
                msg = string.Format("(MAJOR-EVENT) PreviousReading is reset to first stable weight: {0}", args.Weight);
                CrashReporter.TrackEvent("Weight PreviousReading is reset");
                Logger.Info(LogSource, msg);
                RaiseInternalLog(msg);
            }
            // The sampled subscription raises WeightUpdated and runs CheckWeightAlert again for
            // the sampled reading.
            m_weightUpdatedSub.OnNext(args);
        }
        public event EventHandler<WeightUpdatedEventArgs> WeightUpdated;

        public bool IsUnderbody { get; protected set; }

        /// <summary>
        /// Example: PreviousWeight 500 kg and latest 1700 kg give 1200 kg.
        /// </summary>
        public WeightData WeightDifference {
            get { return LatestWeight.Weight - PreviousWeight; }
        }
        /// <summary>
        /// Reports the difference as a WeightAdded event and then moves the baseline to the latest
        /// reading, so a second call with no new reading returns zero.
        /// </summary>
        public WeightData AddWeightDifference() {
            WeightData diff = WeightDifference;
            string msg = string.Format("Difference Weight Captured: {0} = {1} - {2}", diff, LatestWeight.Weight, PreviousWeight);
            RaiseInternalLog(msg);
            Logger.Info(LogSource, msg);
            WeightUpdatedEventArgs args = new WeightUpdatedEventArgs(diff);
            OnWeightAdded(args);
            PreviousWeight = LatestWeight.Weight;
            return diff;
        }
        /// <summary>
        /// The next stable reading on an underbody scale replaces the zero baseline (see
        /// OnWeightUpdated), so the first difference measures from that load and not from empty.
        /// </summary>
        public void ResetPreviousWeight() {
            PreviousWeight = WeightData.Zero;
            m_shouldRecapturePreviousWeight = true;
            string msg = "PreviousReading is reset to 0 and will be overwrite by next first stable weight.";
            RaiseInternalLog(msg);
            Logger.Info(LogSource, msg);
        }

        bool m_weightIsOverThreshold;
        /// <summary>
        /// MaxValue marks a timer that is not running; a reading on the other side of the threshold
        /// restarts one timer and stops the other.
        /// </summary>
        DateTime m_weightAlertOnTime = DateTime.MaxValue;
        DateTime m_weightAlertOffTime = DateTime.MaxValue;
        int m_triggerIntervalInSec = 2;
        /// <summary>
        /// With the default int.MaxValue, a reading must be above that value to count as over the
        /// threshold.
        /// </summary>
        public int WeightAlertThresholdInKg { get; set; } = int.MaxValue;
        public bool WeightIsOverThreshold {
            get { return m_weightIsOverThreshold; }
        }
        /// <summary>
        /// The alert turns on only after readings stay above the threshold for more than
        /// m_triggerIntervalInSec seconds, and turns off after the same time below it. Motion
        /// readings change no timer. Example with threshold 1000: 1200 kg at t=0 starts the on
        /// timer, 1200 at t=1 gives a span of 1 and does nothing, and 1200 at t=2.5 activates. The
        /// check runs only when a reading arrives, so activation waits for the first reading after
        /// the interval.
        /// </summary>
        void CheckWeightAlert(WeightUpdatedEventArgs e) {
            if (e.IsMotion) {
                return;
            }
            if (e.Weight.AmountInKg > WeightAlertThresholdInKg) {
                m_weightAlertOffTime = DateTime.MaxValue;
                if (m_weightAlertOnTime == DateTime.MaxValue) {
                    m_weightAlertOnTime = DateTime.Now;
                }
                TimeSpan span = DateTime.Now - m_weightAlertOnTime;
                if (m_weightIsOverThreshold == false && span.TotalSeconds > m_triggerIntervalInSec) {
                    m_weightAlertOnTime = DateTime.Now;
                    m_weightIsOverThreshold = true;
                    OnWeightAlertActivated(e.Weight);
                }
            }
            else {
                m_weightAlertOnTime = DateTime.MaxValue;
                if (m_weightAlertOffTime == DateTime.MaxValue) {
                    m_weightAlertOffTime = DateTime.Now;
                }
                TimeSpan span = DateTime.Now - m_weightAlertOffTime;
                if (m_weightIsOverThreshold == true && span.TotalSeconds > m_triggerIntervalInSec) {
                    m_weightAlertOffTime = DateTime.Now;
                    m_weightIsOverThreshold = false;
                    OnWeightAlertDeactivated(e.Weight);
                }
            }
        }

        public event EventHandler WeightAlertActivated;
        public event EventHandler WeightAlertDeactivated;
        void OnWeightAlertActivated(WeightData weight) {
            Logger.Info(LogSource, string.Format("Weight alert is activated on scale \"{0}\". Weight: {1} (> {2} kg)",
                Name, weight, WeightAlertThresholdInKg));
            WeightAlertActivated.InvokeOnMainThread(this, EventArgs.Empty);
        }
        void OnWeightAlertDeactivated(WeightData weight) {
            Logger.Info(LogSource, string.Format("Weight alert is deactivated on scale \"{0}\". Weight: {1} (< {2} kg)",
                Name, weight, WeightAlertThresholdInKg));
            WeightAlertDeactivated.InvokeOnMainThread(this, EventArgs.Empty);
        }

        UnitOfMessure m_targetUnit;
        public UnitOfMessure TargetUnit {
            get { return m_targetUnit; }
            set { m_targetUnit = value; }
        }

        public void Dispose() {
            Dispose(true);
        }
        /// <summary>
        /// Provider handlers are removed before Disconnect, so provider events raised from then on
        /// no longer reach this scale. Completing the subjects comes last.
        /// </summary>
        protected virtual void Dispose(bool explicitly) {
            EventHelper.RemoveAllEventHandlersdSubscribedBySubscriber(m_dataProvider, this);
            Disconnect();
            EventHelper.RemoveAllEventHandlers(this);
            // Completing the subjects ends the sampling subscriptions and their timers.
            m_weightUpdatedSub.OnCompleted();
            m_errorOccurredSub.OnCompleted();
        }
        #endregion

        #region IPeripheryDevice
        PeripheryDeviceStatus m_status = PeripheryDeviceStatus.Disconnected;
        /// <summary>
        /// The setter is internal, so callers outside the assembly only observe status through the
        /// provider handlers.
        /// </summary>
        public PeripheryDeviceStatus Status {
            get {
                return m_status;
            }
            internal set {
                // Setting the same status again raises no StatusChanged event.
                if (value == m_status) {
                    return;
                }

                PeripheryDeviceStatus old = m_status;
                m_status = value;
                StatusChanged.InvokeOnMainThread(this, new StatusChangedEventArgs(old, m_status));
            }
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public virtual void Connect() {
            // Disconnect removes this scale's handlers from the provider, so they are added again.
            EventHelper.RemoveAllEventHandlersdSubscribedBySubscriber(m_dataProvider, this);
            m_dataProvider.StatusChanged += m_dataProvider_StatusChanged;
            m_dataProvider.TextReceived += HandleTextDataReceived;
            m_dataProvider.BinaryDataReceived += HandleBinaryDataReceived;
            m_dataProvider.ErrorOccurred += m_dataProvider_ErrorOccurred;
            m_dataProvider.Connect();
        }
        /// <summary>
        /// Removing the handlers after the provider disconnects means no readings are parsed until
        /// Connect adds them again.
        /// </summary>
        public virtual void Disconnect() {
            m_dataProvider.Disconnect();
            EventHelper.RemoveAllEventHandlersdSubscribedBySubscriber(m_dataProvider, this);
        }
        protected virtual void OnPortOpened() {}
        protected virtual void OnPortClosing() {}
        protected virtual void OnPortClosed() { }
        /// <summary>
        /// Null or empty text sends nothing and returns null, the same result as a successful send.
        /// Encoding.Default depends on the platform's code page.
        /// </summary>
        public string Send(string s) {
            if (string.IsNullOrEmpty(s)) {
                return null;
            }
            byte[] buf = Encoding.Default.GetBytes(s);
            return Send(buf);
        }
        /// <summary>
        /// Returns null on success, or an error message instead of throwing, including the
        /// provider's exception message when its Send fails.
        /// </summary>
        public string Send(byte[] data) {
            if (data == null || data.Length == 0) {
                return null;
            }
            if (m_dataProvider == null) {
                return "Serial port is not opened";
            }
            try {
                m_dataProvider.Send(data);
            }
            catch (Exception e) {
                return e.Message;
            }
            return null;
        }
        #endregion

        #region Scale common stuffs
        string m_name;
        TimedWeightData m_latestWeight;
        public string Name {
            get { return m_name; }
            set { m_name = value; }
        }
        /// <summary>
        /// Readings whose WeightType is neither net nor gross update only the general latest
        /// weight.
        /// </summary>
        public TimedWeightData LatestWeight {
            get { return m_latestWeight; }
            protected set {
                m_latestWeight = value;
                if (value.Weight.WeightType == WeightType.Net) {
                    LatestNetWeight = value;
                }
                else if (value.Weight.WeightType == WeightType.Gross) {
                    LatestGrossWeight = value;
                }
            }
        }
        TimedWeightData m_latestNetWeight;
        public TimedWeightData LatestNetWeight {
            get { return m_latestNetWeight; }
            protected set { m_latestNetWeight = value; }
        }
        TimedWeightData m_latestGrossWeight;
        public TimedWeightData LatestGrossWeight {
            get { return m_latestGrossWeight; }
            protected set { m_latestGrossWeight = value; }
        }

        bool m_isUnderbodyScale;
        public bool IsUnderbodyScale {
            get { return m_isUnderbodyScale; }
            protected set { m_isUnderbodyScale = value; }
        }

        bool m_recordHistoryData;
        public bool RecordHistoryData {
            get { return m_recordHistoryData; }
            set { m_recordHistoryData = value; }
        }
        int m_historyLengthInSeconds = 3600;
        public int HistoryLengthInSeconds {
            get { return m_historyLengthInSeconds; }
            set { m_historyLengthInSeconds = value; }
        }
        int m_historyIntervalInSeconds = 60;
        public int HistoryIntervalInSeconds {
            get { return m_historyIntervalInSeconds; }
            set { m_historyIntervalInSeconds = value; }
        }

        Queue<TimedWeightData> m_historyData = new Queue<TimedWeightData>();
        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while readings keep
        /// arriving.
        /// </summary>
        public List<TimedWeightData> HistoryData {
            get {
                lock (m_historyData) {
                    return new List<TimedWeightData>(m_historyData);
                }
            }
        }
        /// <summary>
        /// Records nothing unless RecordHistoryData is on. Each new entry trims older entries from
        /// the front of the queue.
        /// </summary>
        void AppendHistory(WeightData weight) {
            if (!m_recordHistoryData) {
                return;
            }
            TimedWeightData data = new TimedWeightData(DateTime.Now, weight);
            lock (m_historyData) {
                m_historyData.Enqueue(data);

                // Drops entries older than the window, measured from the new entry's time. Example
                // with 3600 s: adding at 4000 s removes an entry at 0 s, because 4000 > 3600. The
                // loop stops at the first entry inside the window; the entry just added is at zero
                // seconds.
                while (true) {
                    TimedWeightData element = m_historyData.Peek();
                    if ((data.Time - element.Time).TotalSeconds <= m_historyLengthInSeconds) {
                        break;
                    }
                    m_historyData.Dequeue();
                }
            }
        }

        /// <summary>
        /// This property and the two after it read and write the provider's line splitting, so they
        /// control how text is cut into payloads for ParseTextPayload.
        /// </summary>
        public string LineSeparator {
            get {
                return m_dataProvider.LineSeparator;
            }
            set {
                m_dataProvider.LineSeparator = value;
            }
        }
        public DataProvider.ModeOfLineSeparation LineSeparationMode {
            get {
                return m_dataProvider.LineSeparationMode;
            }
            set {
                m_dataProvider.LineSeparationMode = value;
            }
        }
        public bool StripLineSeparator {
            get { return m_dataProvider.StripLineSeparator; }
            set { m_dataProvider.StripLineSeparator = value; }
        }
        #endregion

        /// <summary>
        /// Lets model code, such as the Elphinstone no-data timer, ask the provider to reconnect.
        /// </summary>
        protected void ReconnectAfterInterval(int milliseconds) {
            DataProvider.ReconnectAfterInterval(milliseconds);
        }

        #region Scale attributes

        public object Tag { get; set; }

        /// <summary>
        /// Both overloads convert to Config.Vars.DisplayWeightUnit before formatting, so the text
        /// follows the configured unit whatever unit the input had.
        /// </summary>
        public static string GetWeightInDisplayUom(float kg) {
            WeightData w = new WeightData(kg).ConvertTo(Config.Vars.DisplayWeightUnit);
            return WeightData.GetStandardWeightText(w);
        }

        public static string GetWeightInDisplayUom(WeightData weight) {
            WeightData w = weight.ConvertTo(Config.Vars.DisplayWeightUnit);
            return WeightData.GetStandardWeightText(w);
        }
        #endregion
    }

    /// <summary>
    /// Parses comma-separated lines that carry stability, net or gross, a signed value and a unit,
    /// plus a bare overload line.
    /// </summary>
    public class ScaleIconixLC44 : ScaleDevice {
        private static string LogSource = "ScaleIconixLC44";

        /// <summary>
        /// The stable flag and the net or gross marker come from the line; WeightType then decides
        /// whether LatestWeight also updates the latest net or the latest gross weight.
        /// </summary>
        public class IconixWeightEventArgs : WeightUpdatedEventArgs {
            public readonly bool Stable;
            public IconixWeightEventArgs(float weight, UnitOfMessure unit, bool stable, bool isNetWeight)
                : base(weight, unit) {
                    Weight.WeightType = isNetWeight ? WeightType.Net : WeightType.Gross;
                    Stable = stable;
                }
        }

        public ScaleIconixLC44(DataProvider dataProvider) : base(dataProvider, "Iconix LC44") {}

        #region Implementations of ScaleDevice
        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason = null;
            Log.Add(string.Format("Parsing:\"{0}\"", payload), LogSource);
            // An overload line raises OverLoaded synchronously on the parsing thread and returns
            // true with no weight update.
            if (payload.Length == 2 && payload.StartsWith("OL")) {
                // over load
                if (OverLoaded != null) {
                    OverLoaded(this, EventArgs.Empty);
                }
            }
            else if (payload.Length == 16) {
                // Example: "ST,NT,+00012.5LB" is 16 characters and splits into "ST", "NT" and
                // "+00012.5LB"; the limit of 3 keeps any later commas inside the weight field.
                string[] items = payload.Split(new char[] { ',' }, 3);
                if (items.Length != 3) {
                    return false;
                }
                // 1. status
                bool stable = items[0] == "ST";
                // 2. net ("NT") or gross
                bool isNetWeight = items[1] == "NT";
                string strWeight = items[2];
                if (strWeight.Length < 3) {
                    return false;
                }
                string signString = strWeight.Substring(0, 1);
                // The weight text sits between the one-character sign and the two-character unit.
                // Example: "+00012.5LB" gives "00012.5", which trims to "12.5".
                string weightString = strWeight.Substring(1, strWeight.Length - 3);
                // Stripping leading zeros can leave nothing, as with "0000000", or a leading
                // point, as with "0000.50"; the next two checks turn these into "0" and "0.50".
                weightString = weightString.TrimStart(' ', '0');
                if (string.IsNullOrEmpty(weightString)) {
                    weightString = "0";
                }
                if (weightString.StartsWith(".")) {
                    weightString = "0" + weightString;
                }
                string unitString = strWeight.Substring(strWeight.Length - 2, 2);
                if (signString == "-") {
                    weightString = "-" + weightString;
                }
                UnitOfMessure unit;
                // The unit field is trimmed before matching, so " t" is read as Ton. Case matters:
                // "t" is Ton and "T" is Tonne. Any unit not listed here is taken as kg.
                switch (unitString.Trim()) {
                    case "LB":
                        unit = UnitOfMessure.Lb;
                        break;
                    case "t":
                        unit = UnitOfMessure.Ton;
                        break;
                    case "T":
                        unit = UnitOfMessure.Tonne;
                        break;
                    default:
                        unit = UnitOfMessure.Kg;
                        break;
                }

                float weight;
                if (!float.TryParse(weightString, out weight)) {
                    failReason = string.Format("Failed to parse weight \"{0}\".", weightString);
                    Log.Add(failReason, LogSource);
                    return false;
                }
                // Readings go through OnWeightUpdated whether or not they are stable; the base
                // class's motion checks read IsMotion and not the Stable field.
                IconixWeightEventArgs args = new IconixWeightEventArgs(weight, unit, stable, isNetWeight);
                OnWeightUpdated(args);
            }
            else {
                failReason = string.Format("Unknown format: {0}", payload);
                Log.Add(failReason, LogSource);
                return false;
            }
            return true;
        }
        #endregion

        public event EventHandler OverLoaded;
    }

    /*********************************************************************
     * Header: STX 0x02 (1 bytes)
     * Operation: Char 1 (2bytes)
     * Data:
     *  Sequence Number: Int (4 bytes), ASCII
     *  Weight value: float (9 bytes), ASCII
     *  Weight unit: Char(5 bytes)
     * Tailor: CR LF CR LF
     * *******************************************************************/
    public class ScaleLoadRiteLR920 : ScaleDevice {
        private static string LogSource = "ScaleLoadRiteLR920";

        private static readonly string OperationAdd = "AD";
        private static readonly string OperationSub = "SB";

        /// <summary>
        /// Carries the operation code and the device's sequence number along with the parsed
        /// weight.
        /// </summary>
        public class LoadRiteWeightEventArgs : WeightUpdatedEventArgs {
            public readonly string Operation;
            public readonly int SequenceNumber;
            public LoadRiteWeightEventArgs(string operation, int sequence, WeightData weight) : base(weight) {
                Operation = operation;
                SequenceNumber = sequence;
            }
        }

        public ScaleLoadRiteLR920(DataProvider dataProvider) : base(dataProvider, "LoadRite LR920") {}



        /// <summary>
        /// Lines must start with "AD" or "SB". A line of five characters or fewer fails with a null
        /// reason.
        /// </summary>
        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason = null;
            if (payload.Length <= 5) {
                return false;
            }
            string operation = null;
            if (payload.StartsWith(OperationAdd)) {
                operation = OperationAdd;
            }
            else if (payload.StartsWith(OperationSub)) {
                operation = OperationSub;
            }
            else {
                failReason = string.Format("Unknown format: {0}", payload);
                return false;
            }
            WeightData weight;
            int sequence;
            // Example: "AD 0012 1250.5 kg" passes "0012 1250.5 kg" on, which gives sequence 12 and
            // the weight text "1250.5 kg".
            if (ParseWeight(payload.Substring(2), out sequence, out weight)) {
                Log.Add(string.Format("Operation:{0}, Sequence:{1}, Weight:{2}", operation, sequence, weight), LogSource);

                LoadRiteWeightEventArgs args = new LoadRiteWeightEventArgs(operation, sequence, weight);
                // WeightAdded or WeightSubtracted is raised before OnWeightUpdated, so those
                // handlers still see the previous LatestWeight.
                if (args.Operation == OperationAdd) {
                    OnWeightAdded(args);
                }
                else if (args.Operation == OperationSub) {
                    OnWeightSubtraced(args);
                }
                OnWeightUpdated(args);
            }
            return true;
        }

        /// <summary>
        /// Splits on spaces with empty entries removed. The first item is the sequence number, and
        /// the next one or two items form the weight text for WeightData.TryParse; items after the
        /// third are ignored.
        /// </summary>
        bool ParseWeight(string data, out int sequence, out WeightData weight) {
            sequence = 0;
            weight = WeightData.Zero;
            string[] items = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string weightStr = "";
            if (items.Length > 2) {
                weightStr = string.Format("{0} {1}", items[1], items[2]);
            }
            else if (items.Length > 1) {
                weightStr = items[1];
            }
            else {
                return false;
            }
            // Both parses must succeed; sequence may already hold the parsed number when the
            // weight part fails.
            return int.TryParse(items[0], out sequence) && WeightData.TryParse(weightStr, out weight);
        }
    }

    /// <summary>
    /// Reads fixed-width 11-character lines from an underbody scale and reconnects through the
    /// provider when no valid line arrives within a timeout.
    /// </summary>
    public class ScaleElphinstone : ScaleDevice {
        Timer m_noDataTimer;
        private static string LogSource = "ScaleElphinstone";
        private static int PayloadSize = 11;

        public ScaleElphinstone(DataProvider dataProvider)
            : this(dataProvider, true) {
        }

        public class DataUpdatedEventArgs : WeightUpdatedEventArgs {
            public readonly int Channel;
            public DataUpdatedEventArgs(float weight, int channel) : base(weight) {
                Channel = channel;
                IsAccumulatedWeight = true;
            }
        }

        WeightData m_currentWeight;
        int m_channel;


        /// <summary>
        /// Stored in milliseconds; the NoDataTimeout property reads and writes it in seconds.
        /// </summary>
        int m_noDataTimeout = 10 * 1000;
        public bool NoDataTimeoutEnabled = true;
        public ScaleElphinstone(DataProvider dataProvider, bool noDataTimeoutEnabled)
            : base(dataProvider, "Elphinstone") {
                // Marking the scale as underbody turns on the baseline recapture in
                // OnWeightUpdated after ResetPreviousWeight.
                IsUnderbodyScale = true;
                m_noDataTimer = new Timer(NoDataTimerCallback);
                // Payload lines are split on this separator before they reach ParseTextPayload.
                LineSeparator = "\u0002\u0003\n\r";
                NoDataTimeoutEnabled = noDataTimeoutEnabled;
        }
        /// <summary>
        /// Starts the one-shot no-data timer; each valid payload pushes it back by the full
        /// timeout.
        /// </summary>
        protected override void OnPortOpened() {
            base.OnPortOpened();
            m_noDataTimer.Change(m_noDataTimeout, Timeout.Infinite);
        }
        public int NoDataTimeout {
            get { return m_noDataTimeout / 1000; }
            set {
                // Accepts 2 to 120 seconds. Example: 30 is stored as 30000 ms. A new value takes
                // effect the next time the timer is restarted.
                if (value < 2 || value > 120) {
                    throw new ArgumentOutOfRangeException("NoDataTimeout should be between 0 and 120 seconds.");
                }
                m_noDataTimeout = value * 1000;
            }
        }
        /// <summary>
        /// The timer fires even when the timeout is disabled; this flag only stops the log entry
        /// and the reconnect.
        /// </summary>
        void NoDataTimerCallback(object state) {
            if (!NoDataTimeoutEnabled) {
                return;
            }
            Log.Add(string.Format("NO DATA in the last {0} seconds.", m_noDataTimeout / 1000), LogSource); 
            ReconnectAfterInterval(1000);
        }
        /// <summary>
        /// On success the reason is string.Empty rather than null, which OnParseCompleted treats as
        /// no failure.
        /// </summary>
        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason = string.Empty;
            if (payload.Length != PayloadSize) {
                failReason = string.Format("Invalid length:\"{0}\"", payload);
                return false;
            }
            // Elphinstone scale only provide kg
            string weightStr = payload.Substring(0, 9);
            float weight;
            if (!float.TryParse(weightStr, out weight)) {
                failReason = string.Format("Failed to parse weight \"{0}\".", weightStr);
                return false;
            }
            string channelStr = payload.Substring(9, 2);
            int channel;
            if (!int.TryParse(channelStr, out channel)) {
                failReason = string.Format("Failed to parse channel \"{0}\".", channelStr);
                return false;
            }
            // Only a payload that fully parses restarts the no-data timer, so a stream of
            // malformed lines still ends in a reconnect.
            m_noDataTimer.Change(m_noDataTimeout, Timeout.Infinite);
            OnDataUpdated(weight, channel);
            return true;
        }

        /// <summary>
        /// Repeated identical lines raise no update. A change of channel alone counts as new data
        /// even when the weight is the same.
        /// </summary>
        void OnDataUpdated(float weightInKg, int channel) {
            if (weightInKg != m_currentWeight.Amount || (channel != m_channel)) {
                m_currentWeight.Amount = weightInKg;
                m_channel = channel;
                DataUpdatedEventArgs args = new DataUpdatedEventArgs(weightInKg, channel);
                OnWeightUpdated(args);
            }
        }

        public WeightData CurrentWeight {
            get {
                return m_currentWeight;
            }
        }

        public int Channel {
            get {
                return m_channel;
            }
        }

        /// <summary>
        /// The timer is disposed only on an explicit Dispose; the base class then detaches from the
        /// provider and disconnects.
        /// </summary>
        protected override void Dispose(bool explicitly) {
            if (explicitly) {
                if (m_noDataTimer != null) {
                    m_noDataTimer.Dispose();
                }
            }
            base.Dispose(explicitly);
        }
    }
}
