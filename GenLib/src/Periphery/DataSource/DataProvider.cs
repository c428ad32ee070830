/*
 * Frames bytes that a subclass reads from a device and raises them as events. The subclass
 * implements Connect, Disconnect and Send, and passes each chunk to OnDataReceived. Binary data
 * waits in a buffer until a BinaryDataReceived handler says how much it parsed; text is cut into
 * lines for TextReceived. Read errors go through OnErrorOccurred, and status changes go through
 * the Status setter.
 */
using System;
using System.Text;
using System.Threading;
using GenLib.Utils;
using ErrorEventArgs = System.IO.ErrorEventArgs;

namespace GenLib.Periphery.DataSource
{
    /// <summary>
    /// A source of device data. The subclass hands over the bytes it receives; this class frames
    /// them: text into lines, binary into a buffer that waits for whole packets.
    /// </summary>
    public abstract class DataProvider
    {
        private static readonly string LogSource = "DataProvider";

        public enum ModeOfLineSeparation
        {
            /// <summary>Each line ends at LineSeparator.</summary>
            LineEndsWithSeparator
        }

        private PeripheryDeviceStatus m_status = PeripheryDeviceStatus.Disconnected;
        private string m_text = "";
        private readonly FixedSizeBuffer<byte> m_buffer = new FixedSizeBuffer<byte>(4096);
        private Timer m_reconnectTimer;

        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler<TextReadyEventArgs> TextReceived;
        public event EventHandler<BinaryDataReadyEventArgs> BinaryDataReceived;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public PeripheryDeviceStatus Status
        {
            get { return m_status; }
            // Raises StatusChanged only on a real change, and only after the field is set, so
            // handlers that read Status see the new value.
            protected set
            {
                if (value == m_status)
                {
                    return;
                }
                PeripheryDeviceStatus old = m_status;
                m_status = value;
                if (StatusChanged != null)
                {
                    StatusChanged(this, new StatusChangedEventArgs(old, value));
                }
            }
        }

        public bool VerboseLog { get; set; }

        public bool IsBinaryFormat { get; set; }

        public string LineSeparator { get; set; } = "\r\n";

        public ModeOfLineSeparation LineSeparationMode { get; set; }

        public bool StripLineSeparator { get; set; } = true;

        public abstract void Connect();

        public abstract void Disconnect();

        public abstract void Send(byte[] data);

        public void ReconnectAfterInterval(int milliseconds)
        {
            Logger.Info(LogSource, string.Format("Reconnecting in {0} ms.", milliseconds));
            Disconnect();
            // A one-shot timer calls Connect once on a thread-pool thread; the field keeps a
            // reference to the timer until then.
            m_reconnectTimer = new Timer(state => Connect(), null, milliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Called by the subclass with each chunk it reads.
        /// </summary>
        protected void OnDataReceived(byte[] data, int count)
        {
            if (VerboseLog)
            {
                HexTextFormatter formatter = new HexTextFormatter();
                formatter.AppendData(data, 0, count);
                Logger.Info(LogSource, string.Format("Received {0} bytes\n{1}", count, formatter.GetText()));
            }

            if (IsBinaryFormat)
            {
                // The handler gets a copy of all buffered bytes and sets LengthParsed, and that
                // many bytes leave the front. For example, with 10 bytes buffered and one 6-byte
                // packet parsed, 4 bytes remain to be joined by the next chunk. The default of 0
                // keeps everything.
                m_buffer.Append(data, count);
                byte[] buffered = new byte[m_buffer.Length];
                Array.Copy(m_buffer.Data, buffered, buffered.Length);
                BinaryDataReadyEventArgs args = new BinaryDataReadyEventArgs(buffered);
                if (BinaryDataReceived != null)
                {
                    BinaryDataReceived(this, args);
                }
                m_buffer.Remove(args.LengthParsed);
                return;
            }

            // Text is kept across calls, so a line or separator split between chunks is still
            // found. With \r\n as LineSeparator and StripLineSeparator set, 12.5kg\r\n13 raises
            // 12.5kg and keeps 13; without stripping, the line is 12.5kg\r\n.
            m_text += Encoding.Default.GetString(data, 0, count);
            int pos;
            while ((pos = m_text.IndexOf(LineSeparator, StringComparison.Ordinal)) >= 0)
            {
                string line = m_text.Substring(0, StripLineSeparator ? pos : pos + LineSeparator.Length);
                m_text = m_text.Substring(pos + LineSeparator.Length);
                if (TextReceived != null)
                {
                    TextReceived(this, new TextReadyEventArgs(line));
                }
            }
        }

        protected void OnErrorOccurred(Exception ex)
        {
            // Logs before raising the event, so the error is recorded even when nobody subscribes.
            Logger.Error(LogSource, ex.Message);
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs(ex));
            }
        }
    }
}
