namespace GenLib.Periphery.Scale
{
    using System;
    using System.Text;

    using GenLib.Periphery.DataSource;
    using GenLib.Utils;

    /// <summary>
    ///     The scale mettler toledo in d 570.
    /// </summary>
    public class ScaleMettlerToledoIND570 : ScaleDevice
    {
        #region Constants

        /// <summary>
        /// Log item/event source
        /// </summary>
        private static readonly string LogSource = "MettlerToledoIND570Scale";

        /// <summary>
        /// Used for splitting scale data returned by the reader.
        /// </summary>
        private static readonly char[] _separator = {' '};

        /// <summary>
        /// Length of the standard command output
        /// </summary>
        private static readonly int StandardContinuousOutputLength = 18;

        /// <summary>
        /// Length of the customized 11 bytes output
        /// </summary>
        private static readonly int Customised11BytesLegnth = 11;
        #endregion

        #region Public Properties

        /// <summary>
        ///     Settings of the scale (data format, status bytes parsing).
        /// </summary>
        public ScaleMettlerToledoIND570Setting Settings { get; set; } = new ScaleMettlerToledoIND570Setting();
        #endregion

        /// <summary>
        /// Construct the mettler toledo IND570 scale instance.
        /// </summary>
        /// <param name="provider"></param>
        public ScaleMettlerToledoIND570(DataProvider provider) : base(provider, "Mettler Toledo IND570")
        {
            // Sets the weight-reading scale type this device reports.
            ScaleType = ScaleType.MettlerToledoIND570;
            // Both packet formats carry raw bytes framed by a binary header, so the provider must
            // hand over bytes rather than text lines.
            provider.IsBinaryFormat = true;
        }

        protected override bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason)
        {
            failReason = string.Empty;

            byte[] data = args.Data;
            int dataParsed = 0;

            // Packet length depends on the selected format: 18 bytes for standard continuous
            // output, 11 for the customised format; each header found is assumed to start a packet
            // of this length.
            int expectedPacketLength = (Settings.DataFormat == DataFormat.StandardContinuousOutput) ? StandardContinuousOutputLength : Customised11BytesLegnth;
            // Every packet begins with the 0x02 start byte; parsing searches for it from the
            // current position.
            byte header = 0x02;
            int count = 0;

            do
            {
                // Packet counter, used only to label log messages within one buffer.
                count++;
                // Each packet starts with no failure, so an earlier bad packet does not hold back
                // the valid ones after it.
                failReason = string.Empty;
                // locate the header
                int startPos = -1;
                // Bytes before the header are skipped, so garbage between packets is silently
                // dropped.
                for (int i = dataParsed; i < data.Length; i++)
                {
                    if (data[i] == header)
                    {
                        startPos = i;
                        break;
                    }
                }

                VerboseLogOutput($"Packet#{count}: header (0x{header,2:X2}) pos: {startPos}");

                // With no header left, all remaining bytes are consumed, since none of them can
                // start a packet.
                if (startPos < 0)
                {
                    failReason = $"Packet#{count}: Didn't find the header (0x{header,2:X2}). Discarding {data.Length - dataParsed} bytes.";
                    VerboseLogOutput(failReason);
                    dataParsed = data.Length;
                    break;
                }
                else if ((data.Length - startPos) < expectedPacketLength)
                {
                    // A partial packet is kept: LengthParsed stops at the header so the caller can
                    // retry once more bytes arrive.
                    failReason = $"Packet#{count}: Not enough data yet ({data.Length - startPos})";
                    VerboseLogOutput(failReason);
                    // Leaving dataParsed at the header, not past it, is what preserves the partial
                    // packet for the next call.
                    dataParsed = startPos;
                    break;
                }

                // Defaults to zero weight and a fresh status so the customised format, which has
                // no status bytes, still has sign and motion values.
                WeightData weight = WeightData.Zero;
                StatusBytes status = new StatusBytes();

                string weightStr = string.Empty;

                if (Settings.DataFormat == DataFormat.StandardContinuousOutput)
                {
                    // standard Continuous Output
                    // header{1} + status bytes{3} + weight{6} + ...
                    //                               ###### 

                    weightStr = Encoding.ASCII.GetString(data, startPos + 4, 6);

                    // parse Status Bytes
                    if (Settings.ParseStatusBytes)
                    {
                        // Without status-byte parsing the status keeps its defaults: no decimal
                        // shift, positive sign, and the Uom enum's default value.
                        failReason = ParseStatusBytes(data, startPos, out status);
                    }

                    if (string.IsNullOrEmpty(failReason))
                    {
                        // Positive shift appends zeros: with location 1, "001234" becomes
                        // "0012340". Negative inserts a point from the right: with -2, "001234"
                        // becomes "0012.34".
                        if (status.DecimalPointLocation > 0)
                        {
                            weightStr += new string('0', status.DecimalPointLocation);
                        }
                        else if (status.DecimalPointLocation < 0)
                        {
                            weightStr = weightStr.Insert(weightStr.Length + status.DecimalPointLocation, ".");
                        }

                        // The sign comes only from the status bits; the six weight digits carry
                        // none.
                        if (!status.IsPositive)
                        {
                            weightStr = "-" + weightStr;
                        }

                        // parse weight
                        if (!WeightData.TryParse(weightStr, WeightData.GetStandardUomText(status.Uom), out weight))
                        {
                            failReason = $"Failed to parse Indicated Weight: \"{weightStr}\"";
                        }
                        // Gross or net as the status bytes give it.
                        weight.WeightType = status.WeightType;
                    }
                }
                else
                {
                    // 11 byte customised format
                    // header{1} + weight{8} + motion{1} + dont_care{1}
                    //           ######## ^

                    weightStr = Encoding.ASCII.GetString(data, startPos + 1, 8);
                    // Byte 9 after the header is the motion flag: 'M' (77) means moving, anything
                    // else is treated as stable.
                    status.InMotion = data[startPos + 9] == 77;     // op 77(M) moving 32(space) stable

                    // The 8-byte field is parsed with no unit, so the weight is taken as kilograms
                    // unless the text carries its own unit.
                    if (!WeightData.TryParse(weightStr, out weight))
                    {
                        failReason = $"Failed to parse Indicated Weight: \"{weightStr}\"";
                    }
                }

                // fire Weight Updated event
                if (string.IsNullOrEmpty(failReason))
                {
                    WeightUpdatedEventArgs e = new WeightUpdatedEventArgs(weight);
                    e.IsMotion = status.InMotion;
                    VerboseLogOutput($"Weight parsed succ: {weight}, motion:{status.InMotion}");
                    OnWeightUpdated(e);
                }
                else
                {
                    VerboseLogOutput(failReason);
                }

                // Advances past the whole packet regardless of parse result; trailing bytes after
                // the last full packet loop back to header search.
                dataParsed = startPos + expectedPacketLength;

            } while (dataParsed < data.Length);

            // The method always reports success; per-packet failures are only logged, and
            // failReason is cleared for the caller.
            args.LengthParsed = dataParsed;
            failReason = string.Empty;
            return true;
        }

        /// <summary>
        /// This parses the second, third and fourth bytes in the continuous standard Output (T)
        /// </summary>
        private string ParseStatusBytes(byte[]data, int startPos, out StatusBytes result)
        {
            // Decodes the three bytes after the header. Returns null on success, or an error text
            // when the unit code is not supported.
            result = new StatusBytes();

            byte b1 = data[startPos + 1];      // 1st byte after header
            byte b2 = data[startPos + 2];      // 2nd byte after header
            byte b3 = data[startPos + 3];      // 3rd byte after header

            // decimal point location
            int dpl = (b1 & Convert.ToByte("00000111", 2));
            // The low three bits give a code where 2 means no decimal point. Codes 0 and 1 give
            // positive shifts (append zeros); codes above 2 give negative shifts (decimal places),
            // e.g. code 4 gives -2, meaning two decimals.
            result.DecimalPointLocation = 2 - dpl;

            // weight type
            result.WeightType = ((b2 & Convert.ToByte("00000001", 2)) == 1) ? WeightType.Gross : WeightType.Net;

            // positive or negative
            result.IsPositive = (b2 & Convert.ToByte("00000010", 2)) == 0;

            // out of range
            result.OutOfRange = (b2 & Convert.ToByte("00000100", 2)) > 0;

            // weigh status
            result.InMotion = (b2 & Convert.ToByte("00001000", 2)) > 0;

            // unit
            int unit = (b3 & Convert.ToByte("00000111", 2));

            // Unit code 0 is shared by kg and lb; bit 4 of the second status byte selects between
            // them.
            if (unit == 0)
            {
                result.Uom = ((b2 & Convert.ToByte("00010000", 2)) > 0) ? UnitOfMessure.Kg : UnitOfMessure.Lb;
            }
            else if (unit == 1)
            {
                result.Uom = UnitOfMessure.Gramme;
            }
            else if (unit == 2)
            {
                result.Uom = UnitOfMessure.Tonne;
            }
            else if (unit == 6)
            {
                result.Uom = UnitOfMessure.Ton;
            }
            else
            {
                // Codes 3, 4, 5 and 7 are rejected, so packets using them never raise an event.
                return $"StatusByte error: Unsupported UOM ({unit})";
            }

            // Null, not empty, signals success; callers test with string.IsNullOrEmpty.
            return null;
        }

        /// <summary>
        ///     The status bytes.
        /// </summary>
        private class StatusBytes
        {
            #region Public Properties

            /// <summary>
            ///     Gets or sets the decimal point location.
            /// </summary>
            public int DecimalPointLocation { get; set; }

            /// <summary>
            ///     Gets or sets a value indicating whether is positive.
            /// </summary>
            public bool IsPositive { get; set; } = true;

            /// <summary>
            ///     Gets or sets a value indicating whether out of range.
            /// </summary>
            public bool OutOfRange { get; set; }

            /// <summary>
            ///     Gets or sets a value indicating whether in motion.
            /// </summary>
            public bool InMotion { get; set; }

            /// <summary>
            ///     Gets or sets the unit of measurement.
            /// </summary>
            public UnitOfMessure Uom { get; set; }

            /// <summary>
            ///     Gets or sets the weight type.
            /// </summary>
            public WeightType WeightType { get; set; } = WeightType.Gross;

            #endregion
        }

        /// <summary>
        /// Type of data returned by the scale.
        /// </summary>
        public enum DataFormat
        {
            /// <summary>
            /// Numeric values are fixed since the setting is serialised and may be stored as a
            /// number.
            /// </summary>
            StandardContinuousOutput = 0,
            Customised11Bytes = 1
        }
    }
}
