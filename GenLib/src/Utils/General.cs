using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace GenLib.Utils
{
    public class General
    {
        #region DLLImports

        /// <summary>
        /// Because SetLastError is true, Marshal.GetLastWin32Error gives the reason after a false
        /// return.
        /// </summary>
        [DllImport("CoreDll.dll", EntryPoint = "KernelIoControl", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool KernelIoControl(int dwIoControlCode, IntPtr lpInBuf,
                          int nInBufSize, IntPtr lpOutBuf,
                          int nOutBufSize, IntPtr lpBytesReturned);

        #endregion

        public static string DataPath
        {
            get
            {
                // An empty string means the path is not built yet. The first read creates the data
                // folder if needed and caches the path with a trailing backslash.
                if (_sDataPath == "")
                {
                    _sDataPath = CodePath + "data";
                    if (!System.IO.Directory.Exists(_sDataPath))
                    {
                        System.IO.Directory.CreateDirectory(_sDataPath);
                    }
                    _sDataPath = _sDataPath + @"\";
                }
                return _sDataPath;
            }
        }
        private static string LogSource = "General";
        private static string _sCodeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// This is the folder of the executing assembly, including the trailing backslash, and it
        /// is evaluated once when the type initialises.
        /// </summary>
        public static string CodePath = _sCodeBase.Substring(0, _sCodeBase.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + "\\";
        private static string _sDataPath = "";
        #region Convenience Functions

        #region Database Functions

        /// <summary>
        /// Get a formatted string representing pDate
        /// </summary>
        /// <param name="pDate"></param>
        /// <returns></returns>
        public static string ToProgressDate(DateTime pDate)
        {
            // 12 June 2006
            string sDate = pDate.Year.ToString("0000");
            // Years below 100 are replaced with the current year, while month and day still come
            // from pDate. DateTime.MinValue ("0001") gives this year followed by "0101".
            if (sDate.Substring(0, 2) == "00")
            {
                sDate = DateTime.Today.Year.ToString("0000");
            }
            // The result is "yyyyMMdd", so 12 June 2006 becomes "20060612".
            sDate += pDate.Month.ToString("00");
            sDate += pDate.Day.ToString("00");
            return sDate;
        }

        public static string ToProgressTime(DateTime pDate)
        {
            // 9 August 2006
            string sTime = pDate.Hour.ToString("00");
            // The result is "HHmmss" on the 24-hour clock, so 9:05:07 pm becomes "210507".
            sTime += pDate.Minute.ToString("00");
            sTime += pDate.Second.ToString("00");
            return sTime;
        }

        /// <summary>
        /// Get a formatted string representing the date and time of pDate
        /// </summary>
        /// <param name="pDate"></param>
        /// <returns></returns>
        public static string ToProgressDateTime(DateTime pDate)
        {
            // The result is 14 characters, "yyyyMMddHHmmss", which is the only length
            // FromProgressDateTime reads a time from.
            return ToProgressDate(pDate) + ToProgressTime(pDate);
        }

        /// <summary>
        /// Convert the given string representation an ISO length date to a DateTime. A Minimum DateTime value
        /// is returned for an empty or improperly length string.
        /// </summary>
        /// <param name="pDate"></param>
        /// <returns></returns>
        public static DateTime FromProgressDateTime(string pDate)
        {
            if (string.IsNullOrEmpty(pDate)) return DateTime.MinValue;

            // With fewer than 8 characters the defaults give day 2007, which DateTime rejects, so
            // such input is logged below and yields MinValue.
            int iHour = 0, iMinutes = 0, iSeconds = 0, iYear = 1, iMonth = 1, iDay = 2007;
            if (pDate.Length >= 8)
            {
                // These parses run before the try, so non-numeric text throws FormatException to
                // the caller. Only out-of-range values, such as month 13, are caught and logged
                // below.
                iYear = int.Parse(pDate.Substring(0, 4));
                iMonth = int.Parse(pDate.Substring(4, 2));
                iDay = int.Parse(pDate.Substring(6, 2));
            }

            // The time is read only when the string is exactly 14 characters. Lengths 8 to 13, or
            // above 14, give midnight of the parsed day.
            if (pDate.Length == 14)
            {
                iHour = int.Parse(pDate.Substring(8, 2));
                iMinutes = int.Parse(pDate.Substring(10, 2));
                iSeconds = int.Parse(pDate.Substring(12, 2));
            }

            try
            {
                return new DateTime(iYear, iMonth, iDay, iHour, iMinutes, iSeconds);
            }
            catch (Exception ex)
            {
                Log.Add(string.Format("Error when parsing date time \"{0}\": {1}", pDate, ex.Message), LogSource);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Convert the given string representation an ISO length date to a DateTime. A Minimum DateTime value
        /// is returned for an empty or improperly length string.
        /// </summary>
        /// <param name="pDate"></param>
        /// <returns></returns>
        public static DateTime FromProgressDate(string pDate)
        {
            var date = DateTime.MinValue;
            if (string.IsNullOrEmpty(pDate) || pDate.Length < 8) return date;

            // Only FormatException is caught. A numeric but impossible date, such as "20061332",
            // throws ArgumentOutOfRangeException to the caller. Characters after the eighth are
            // ignored, so "20060612093000" gives 12 June 2006.
            try
            {
                var year = int.Parse(pDate.Substring(0, 4));
                var month = int.Parse(pDate.Substring(4, 2));
                var day = int.Parse(pDate.Substring(6, 2));
                date = new DateTime(year, month, day);
            }
            catch (FormatException)
            {
                Log.Add(string.Format("Failed to convert string '{0}' to date time.", pDate), LogSource);
            }

            return date;
        }


        public static DataRow DataTableSearch(DataTable pDT, string pField, string pValue)
        {
            if (pDT == null) return null;

            // return first row found...
            foreach (DataRow dr in pDT.Rows)
            {
                // Values are compared as strings with ordinal, case-sensitive equality, so DBNull
                // matches "". An unknown pField throws from the row indexer. The first matching
                // row is returned.
                if (dr[pField].ToString() == pValue) return dr;
            }

            return null;
        }

        #endregion

        #region String and Conversions Functions

        /// <summary>
        /// "x2" only pads up to two digits: 5 gives "05", 4096 gives "1000", and -1 gives
        /// "ffffffff".
        /// </summary>
        public static string ToHex(int iNum)
        {
            return String.Format("{0:x2}", iNum);
        }

        public static string ToHex(uint iNum)
        {
            return String.Format("{0:x2}", iNum);
        }
        /// <summary>
        /// Move the elements of iNum 'move' elements up
        /// </summary>
        public static uint LeftRotate(uint iNum, int move) //translated from the C version in wikipedia
        {
            // Bits move toward the high end by move places, and those shifted out re-enter at the
            // bottom. 0x12345678 with move 8 gives 0x34567812. C# masks shift counts to 5 bits, so
            // move 0 returns iNum unchanged.
            return (iNum << move) | (iNum >> 32 - move);
        }
        /// <summary>
        /// Generate an MD5 checksum for the given file
        /// </summary>
        /// <param name="FileName">File to check sum</param>
        public static string GenerateHash(string FileName) //translated from the C version in wikipedia
        {
            ulong iByteLength = 0;
            int[] iS = new int[] { 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21 };
            uint[] iK = new uint[64];
            uint iA0, iB0, iC0, iD0;
            for (int indx = 0; indx < 64; indx++)
                iK[indx] = (uint)Math.Floor(Math.Abs(Math.Sin(indx + 1)) * Math.Pow(2, 32));

            iA0 = 0x67452301;//A
            iB0 = 0xefcdab89;//B
            iC0 = 0x98badcfe;//C
            iD0 = 0x10325476;//D
            // The file is read in 64-byte blocks rather than loaded whole.
            BinaryReader reader = new BinaryReader(new FileStream(FileName, FileMode.Open, FileAccess.Read)); // Using a stream because we don't want to load a potentially huge file into memory

            byte[] block = reader.ReadBytes(512 / 8);
            // Only full 64-byte blocks are processed here. The final short block, which may be
            // empty, is handled by the padding code below. iByteLength counts only the bytes of
            // full blocks.
            while (block.Length == 512 / 8)
            {
                iByteLength += 512 / 8;
                uint iA, iB, iC, iD;
                iA = iA0;
                iB = iB0;
                iC = iC0;
                iD = iD0;
                uint[] M = new uint[16];
                for (var index = 0; index < 16; index++)
                    M[index] = BitConverter.ToUInt32(block, index * 4);
                for (int indx = 0; indx < 64; indx++)
                {
                    if (indx <= 15)
                        iA = FF(iA, iB, iC, iD, M[indx], iS[indx], iK[indx]);
                    else if (indx <= 31)
                        iA = GG(iA, iB, iC, iD, M[(((indx * 5) + 1) % 16)], iS[indx], iK[indx]);
                    else if (indx <= 47)
                        iA = HH(iA, iB, iC, iD, M[(((indx * 3) + 5) % 16)], iS[indx], iK[indx]);
                    else

                        iA = II(iA, iB, iC, iD, M[((indx * 7) % 16)], iS[indx], iK[indx]);
                    uint iTemp = iD;
                    iD = iC;
                    iC = iB;
                    iB = iA;
                    iA = iTemp;
                }
                iA0 += iA;
                iB0 += iB;
                iC0 += iC;
                iD0 += iD;
                block = reader.ReadBytes(512 / 8);
            }
            reader.Close();
            byte[] newblock; //Padding
            // A remainder of 56 bytes or more leaves no room for the 0x80 byte and the 8-byte
            // length, so two 64-byte blocks are used.
            if (block.Length >= (448 / 8))
                newblock = new byte[1024 / 8]; // use 2 512-bit chunks to make room for the length
            else
                newblock = new byte[512 / 8];

            for (int indx = 0; indx < block.Length; indx++)
                newblock[indx] = block[indx];
            newblock[block.Length] = 0x80; //Append one set padding bit after the message
            for (var indx = block.Length + 1; indx <= newblock.Length - 8; indx++)
                newblock[indx] = 0x00; //and zero the rest out till 64 bits from the end for length
            // The length is in bits. A 100-byte file gives (64 + 36) * 8 = 800. BitConverter emits
            // the bytes in the machine's byte order.
            var ilength = BitConverter.GetBytes((iByteLength + (ulong)block.Length) * 8);

            // Put the length of the original block with the padding bits in the last 64 bits of newblock
            ilength.CopyTo(newblock, newblock.Length - ilength.Length);
            // This runs once or twice, depending on the size chosen for newblock.
            for (var indx = 0; indx < newblock.Length / (512 / 8); indx++)
            {
                uint iA, iB, iC, iD;
                iA = iA0;
                iB = iB0;
                iC = iC0;
                iD = iD0;
                uint[] M = new uint[16];
                for (var index = 0; index < 16; index++)
                    M[index] = BitConverter.ToUInt32(newblock, indx * (512 / 8) + index * 4);
                for (int indx2 = 0; indx2 < 64; indx2++)
                {
                    if (indx2 <= 15)
                        iA = FF(iA, iB, iC, iD, M[indx2], iS[indx2], iK[indx2]);
                    else if (indx2 <= 31)
                        iA = GG(iA, iB, iC, iD, M[(((indx2 * 5) + 1) % 16)], iS[indx2], iK[indx2]);
                    else if (indx2 <= 47)
                        iA = HH(iA, iB, iC, iD, M[(((indx2 * 3) + 5) % 16)], iS[indx2], iK[indx2]);
                    else
                        iA = II(iA, iB, iC, iD, M[((indx2 * 7) % 16)], iS[indx2], iK[indx2]);
                    uint iTemp = iD;
                    iD = iC;
                    iC = iB;
                    iB = iA;
                    iA = iTemp;
                }
                iA0 += iA;
                iB0 += iB;
                iC0 += iC;
                iD0 += iD;
            }
            // Each word is printed low byte first, two digits a byte, as MD5 digests are written.
            var digest = new StringBuilder();
            foreach (var word in new[] { iA0, iB0, iC0, iD0 })
                foreach (var b in BitConverter.GetBytes(word))
                    digest.Append(b.ToString("x2"));
            return digest.ToString(); //Perfer readability over just returning a single uint128
        }

        private static uint FF(uint a, uint b, uint c, uint d, uint k, int s, uint i) //F function
        {
            // The round function's output, message word and constant are added to a, the sum is
            // rotated by s, and b is added. All arithmetic wraps at 32 bits.
            return b + LeftRotate(a + F(b, c, d) + k + i, s);
        }
        private static uint F(uint X, uint Y, uint Z)
        {
            // Where a bit of X is 1 the bit of Y is taken, otherwise the bit of Z.
            return (X & Y) | (~X & Z);//11.3.i
        }

        private static uint GG(uint a, uint b, uint c, uint d, uint k, int s, uint i)//G function
        {
            return b + LeftRotate(a + G(b, c, d) + k + i, s);
        }
        private static uint G(uint X, uint Y, uint Z)
        {
            return (X & Z) | (Y & ~Z);//11.3.ii
        }

        private static uint HH(uint a, uint b, uint c, uint d, uint k, int s, uint i)//H function
        {
            return b + LeftRotate(a + H(b, c, d) + k + i, s);
        }
        private static uint H(uint X, uint Y, uint Z)
        {
            // Each result bit is the parity of the three input bits.
            return (X ^ Y ^ Z);//11.3.iii
        }

        private static uint II(uint a, uint b, uint c, uint d, uint k, int s, uint i)//I function
        {
            return b + LeftRotate(a + I(b, c, d) + k + i, s);
        }
        private static uint I(uint X, uint Y, uint Z)
        {
            return (Y ^ (X | ~Z));//11.3.iv
        }

        public static int FromHex(string psHex)
        {
            int value;
            // A failed parse leaves 0, so "zz" and "0" both return 0. HexNumber does not accept a
            // "0x" prefix. Eight digits wrap to negative, so "FFFFFFFF" gives -1.
            int.TryParse(psHex, NumberStyles.HexNumber, null, out value);
            return value;
        }

        public static Color HexColor(string psHex)
        {
            // Exactly six hex digits are required with no "#": "FF8000" gives (255,128,0), while
            // "#FF8000" gives Black. An unparsable pair makes that component 0.
            if (psHex.Length != 6)
                return Color.Black;
            int iRed, iGreen, iBlue;
            int.TryParse(psHex.Substring(0, 2), NumberStyles.HexNumber, null, out iRed);
            int.TryParse(psHex.Substring(2, 2), NumberStyles.HexNumber, null, out iGreen);
            int.TryParse(psHex.Substring(4, 2), NumberStyles.HexNumber, null, out iBlue);
            return Color.FromArgb(iRed, iGreen, iBlue);
        }

        public static bool IsInteger(string psText)
        {
            // 4 Aug 2004
            // Make sure is an integer
            if (psText == "")
            {
                return false;
            }
            try
            {
                // The parse uses the current culture and rejects values outside the int range, so
                // "3000000000" returns false. A null string fails the parse and also returns
                // false.
                int.Parse(psText);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static bool IsDecimal(string psText)
        {
            // 18 July 2005
            // Make sure is a decimal number
            if (psText == "")
            {
                return false;
            }
            try
            {
                // The parse uses the current culture's decimal and group separators and also
                // accepts exponents such as "1e3".
                float.Parse(psText);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static string LabelText(string psText)
        {
            if (psText == null)
            {
                return "";
            }
            // Windows Forms labels treat "&" as a mnemonic prefix, so it is doubled to show
            // literally: "R&D" becomes "R&&D".
            return psText.Replace("&", "&&");
        }
        #endregion
        
        #region Device and File I/O Functions

        public static bool DeviceReset()
        {
            const int dwIoControlCode = 16842812;

            // Only the control code is passed, with no input or output buffers.
            return KernelIoControl(dwIoControlCode, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero);
        }

        public static void RemoveOldSubDirectory(string parentPath, int days)
        {
            
            if (String.IsNullOrEmpty(parentPath)) throw new ArgumentNullException("parentPath");
            if (days < 1) throw new ArgumentOutOfRangeException("days");

            var subDirectories = Directory.GetDirectories(parentPath);
            // The current time is taken once, so every folder is measured against the same
            // instant.
            var now = DateTime.Now;

            // Old folders are collected first and deleted afterwards, so deletion never changes
            // the directory list while it is being examined.
            var oldDirecories = new List<string>();

            foreach (var directory in subDirectories)
            {
                DirectoryInfo dInfo;

                try
                {
                    dInfo = new DirectoryInfo(directory);
                }
                catch (Exception ex)
                {
                    Log.Add(string.Format("Error when getting DirectoryInfo for \"{0}\": {1}", directory, ex.Message), LogSource);
                    continue;
                }

                TimeSpan elapsed = now - dInfo.LastWriteTime;
                // The age must strictly exceed days. With days = 3, a folder last written 3 days
                // and 1 hour ago is removed.
                if (elapsed.TotalDays > days) oldDirecories.Add(directory);
            }


            Log.Add(string.Format("Removing {0} old image recorded folders.", oldDirecories.Count), LogSource);
            foreach (var old in oldDirecories)
            {
                try
                {
                    // Deletion is recursive. A failure is logged and the remaining folders are
                    // still tried.
                    Directory.Delete(old, true);
                    Log.Add(string.Format("Removed \"{0}\".", old), LogSource);
                }
                catch (Exception ex)
                {
                    Log.Add(string.Format("Error when removing \"{0}\": {1}", old, ex.Message), LogSource);
                }
            }
        }

        #endregion

        #region Debugging Related Functions

        /// <summary>
        /// Builds a string that lists each field and property with its value, for example Name:"Sample".
        /// The string is built using reflection and works with simple types like ints and strings
        /// as well as complex types and lists.
        /// </summary>
        public static string PrintObject(object item, bool hideEmptyFields)
        {
            return PrintObject(item, hideEmptyFields, 1);
        }

        public static string PrintObject(object item, bool hideEmptyFields, int indent)
        {
            if(item == null) return "PrintObject: item is null.";

            var sb = new StringBuilder();
            var hiddenFields = 0;
            var tabs = new string('\t', indent);

            // Type.GetFields() and GetProperties() return public members only.
            foreach (var field in item.GetType().GetFields())
            {
                var value = field.GetValue(item);

                if (hideEmptyFields)
                {
                    // A value counts as empty when it is null or its ToString is empty. Numeric 0
                    // prints "0" and is therefore shown.
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                    {
                        hiddenFields++;
                        continue;
                    }
                }
                sb.Append(tabs);
                PrintFieldValue(sb, field.Name, value, hideEmptyFields, indent);
            }

            foreach (var prop in item.GetType().GetProperties())
            {
                // An indexer has no value without its arguments, so it is left out.
                if (prop.GetIndexParameters().Length > 0) continue;
                var value = prop.GetValue(item,null);

                if (hideEmptyFields)
                {
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                    {
                        hiddenFields++;
                        continue;
                    }
                }
                sb.Append(tabs);
                PrintFieldValue(sb, prop.Name, value, hideEmptyFields, indent);

            }
            if (hiddenFields > 0)
            {
                sb.Append(tabs);
                sb.AppendFormat("*** {0} fields / properties are empty and hidden ***", hiddenFields);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static void PrintFieldValue(StringBuilder sb, string name, object value, bool hideEmptyFields, int indent)
        {
            try
            {
                // Collection elements are printed one level deeper, and then the collection object
                // itself is still printed by the code below.
                if (value is ICollection)
                {
                    // enumerate a list of objects that also print themselves out

                    foreach (var element in (ICollection)value)
                        sb.Append(PrintObject(element, hideEmptyFields, indent + 1));
                }

                if (value == null)
                {
                    sb.AppendFormat("{0}: NULL", name);
                    sb.AppendLine();
                    return;
                }

                var type = value.GetType();

                // Formattable values such as DateTime and decimal print as text: their members
                // hold values of their own type, so walking them would never end.
                if (type.IsPrimitive || type.Equals(typeof(String)) || type.IsEnum || value is IFormattable)
                {
                    sb.AppendFormat("{0}:\"{1}\"", name, value);

                    // The hex width follows the enum's underlying type, so a byte-based enum with
                    // value 10 adds " [0x0A]". Other underlying types get no hex suffix.
                    if (type.IsEnum)
                    {
                        var baseType = Enum.GetUnderlyingType(type);
                        if (baseType.Equals(typeof(byte)))
                            sb.AppendFormat(" [0x{0:X2}]", (byte)value);
                        else if (baseType.Equals(typeof(short)))
                            sb.AppendFormat(" [0x{0:X4}]", (short)value);
                        else if (baseType.Equals(typeof(int)))
                            sb.AppendFormat(" [0x{0:X8}]", (int)value);
                        else if (baseType.Equals(typeof(long)))
                            sb.AppendFormat(" [0x{0:X16}]", (long)value);
                    }
                    else if (type.Equals(typeof(byte)))
                        sb.AppendFormat(" [0x{0:X2}]", value);
                    else if (type.Equals(typeof(short)))
                        sb.AppendFormat(" [0x{0:X4}]", value);
                    else if (type.Equals(typeof(int)))
                        sb.AppendFormat(" [0x{0:X8}]", value);
                    else if (type.Equals(typeof(long)))
                        sb.AppendFormat(" [0x{0:X16}]", value);
                }
                else if (type.IsValueType || type.IsClass)
                {
                    // Nested objects recurse one indent level deeper.
                    sb.AppendFormat("{0}: [{1}]\n{2}", name, type.Name, PrintObject(value, hideEmptyFields, indent + 1));
                }
                else
                {
                    sb.AppendFormat("{0}:\"{1}\"", name, value);
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                // A getter or formatting exception is written in place of the value instead of
                // ending the dump.
                sb.AppendFormat("{0}: ERROR=\"{1}\"", name,ex.Message);
            }
            sb.AppendLine();
        }

        #endregion

        #region Memory copying and filling related functions

        /// <summary>
        /// Create a deep copy (clone) of the given source object
        /// </summary>
        /// <param name="src">the source object that needs to be copied set</param>
        /// <returns></returns>
        public static object CopyFrom(object src)
        {
            if (src == null) throw new ArgumentNullException("src");

            try
            {
                // Binary Serialization and deserialization creates a deep copy.
                using (var memoryStream = new MemoryStream())
                {
                    var binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Serialize(memoryStream, src);
                    // The stream is rewound so deserialisation reads from the first byte.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    return binaryFormatter.Deserialize(memoryStream);
                }
            }
            catch (SerializationException ex)
            {
                GenLib.Utils.Logger.Error("Util.CopyFrom","Serialization Failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Take the contents of the source and write them to the destined object.
        /// </summary> 
        public static void OverwriteFieldValues(object source, object destination)
        {
            if (source == null || destination == null) return;
            // The runtime types must match exactly, so a derived instance is rejected.
            if (source.GetType() != destination.GetType())
            {
                throw new ArgumentException("source and destination must be of the same type.");
            }
            OverwriteFieldValues(source, destination, source.GetType());
        }

        private static void OverwriteFieldValues(object source, object destination, Type type)
        {
            OverwriteFieldValues(source, destination, type, 1);
        }

        private static void OverwriteFieldValues(object source, object destination, Type type, int indent)
        {
            if (source == null || destination == null) return;

            var parentType = type.BaseType;
            // Base types are walked first, because DeclaredOnly hides inherited private fields.
            // This makes every level's fields get copied.
            if (parentType != typeof(object))
            {
                OverwriteFieldValues(source, destination, parentType, indent + 1);
            }

            foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {

                // dont copy events
                if (field.FieldType.UnderlyingSystemType == typeof(System.EventHandler)) continue;

                // dont copy if attribute "NotSerialized" is set
                if (field.IsNotSerialized) continue;

                // Note that SetValue will not copy keys in a dictionary cause the field set is readonly and its value is a reference. Thus when
                // the keys and values of the dictionary must also be overwritten - issue!
                field.SetValue(destination, field.GetValue(source));
            }
        }
        #endregion

        /// <summary>
        /// Basic check if the url is a well formed absolute http or https url
        /// </summary>
        /// <param name="url">Url to test</param>
        /// <returns></returns>
        public static bool IsValidUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) return false;
            return Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }
        #endregion

    }

    public struct Vertex
    {
        public double X;
        public double Y;
        public Vertex(double x, double y)
        {

            X = x;
            Y = y;
        }
        public override string ToString()
        {
            // The current culture is used, so 1.5 may print as "1,5" where the comma is the
            // decimal separator.
            return "(" + X.ToString() + "," + Y.ToString() + ")";
        }
    }
    public class Tristrip
    {
        public int NofStrips; // Number of individual strips
        public VertexList[] Strip;
    }
    public class VertexList
    {
        public int NofVertices; // Number of vertices in the list
        public Vertex[] Vertex;
    }

}
