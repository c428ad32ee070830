/*
 * Builds hex-dump text from bytes appended over time, one row per ColumnCount bytes, showing the
 * offset, the hex values and the characters. Bytes that do not fill a row stay in m_lastLine, and
 * their row is redrawn on the next append. m_sb holds the whole text and is locked by AppendData,
 * Clear and GetText.
 */
namespace GenLib.Utils
{
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// A class to help display binary data in a text view.
    /// </summary>
    public class HexTextFormatter
    {
        StringBuilder m_sb = new StringBuilder();
        int m_columnCount;
        int m_lineCount;
        int m_totalDataLength;
        List<byte> m_lastLine = new List<byte>();

        public HexTextFormatter()
        {
            ColumnCount = 16;
            Clear();
        }

        public int ColumnCount
        {
            get
            {
                return m_columnCount;
            }
            private set
            {
                m_columnCount = value;
            }
        }

        public int TotalDataLength
        {
            get
            {
                return m_totalDataLength;
            }
        }

        public void AppendData(byte[] data)
        {
            AppendData(data, 0, data.Length);
        }

        public void AppendData(byte[] data, int offset, int count)
        {
            lock (m_sb)
            {
                if (m_lastLine.Count > 0 && m_lastLine.Count < ColumnCount)
                {
                    // The unfinished row was appended without a newline and is exactly LineWidth
                    // characters, so removing that many from the end drops just that row before it
                    // is redrawn.
                    m_sb.Remove(m_sb.Length - LineWidth, LineWidth);
                }

                for (int i = 0; i < count; i++)
                {
                    m_lastLine.Add(data[i + offset]);
                    if (m_lastLine.Count == ColumnCount)
                    {
                        m_sb.AppendLine(FormatLine(m_lastLine, m_lineCount));
                        m_lastLine.Clear();
                        m_lineCount++;
                    }
                }

                if (m_lastLine.Count > 0 && m_lastLine.Count < ColumnCount)
                {
                    m_sb.Append(FormatLine(m_lastLine, m_lineCount));
                }

                m_totalDataLength += count;
            }
        }

        private string FormatLine(List<byte> data, int lineIndex)
        {
            // The offset is the index of the row's first byte; for example, row 2 with 16 columns
            // gives 00000020.
            string line = string.Format("{0:X8}  ", lineIndex * ColumnCount);
            for (int i = 0; i < data.Count; i++)
            {
                line += string.Format("{0:X2} ", data[i]);
            }
            // Pads the missing hex cells, three characters each, plus the two-space gap, so the
            // character column lines up in short rows.
            line += new string(' ', (3 * (ColumnCount - data.Count)) + 2);
            for (int i = 0; i < data.Count; i++)
            {
                // Bytes map to the characters U+0000 through U+00FF, and control characters print
                // as a dot.
                var ch = System.Convert.ToChar(data[i]);
                line += (char.IsControl(ch) ? '.' : ch).ToString();
            }
            line += new string(' ', ColumnCount - data.Count);
            return line;
        }

        public int LineWidth
        {
            get
            {
                // With 16 columns this is 8 + 2 + 48 + 2 + 16 = 76 characters, which matches every
                // FormatLine result.
                return "00000000".Length + 2 + (3 * ColumnCount) + 2 + ColumnCount;
            }
        }

        public void Clear()
        {
            lock (m_sb)
            {
                m_sb.Remove(0, m_sb.Length);
                m_totalDataLength = 0;
                m_lineCount = 0;
                m_lastLine.Clear();
                // The constructor's Clear call writes this header and separator. "Offset(h) " is
                // ten characters, as wide as the offset field and its gap.
                m_sb.AppendLine(GetHeader());
                m_sb.AppendLine(new string('-', LineWidth));
            }
        }

        public string GetHeader()
        {
            string header = "Offset(h) ";
            for (int i = 0; i < ColumnCount; i++)
            {
                header += string.Format("{0:X2} ", i);
            }
            return header;
        }

        public string GetText()
        {
            lock (m_sb)
            {
                return m_sb.ToString();
            }
        }
    }
}
