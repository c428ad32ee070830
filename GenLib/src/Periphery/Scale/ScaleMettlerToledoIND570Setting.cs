/*
 * Settings for the IND570 scale: DataFormat makes the parser expect 18-byte standard packets or
 * 11-byte customised packets, and ParseStatusBytes decides whether standard packets' status bytes
 * give decimal point, sign, gross/net and unit.
 */
using System;
using System.ComponentModel;

namespace GenLib.Periphery.Scale
{
    [Serializable]
    public class ScaleMettlerToledoIND570Setting
    {
        /// <summary>
        /// Format of data returned by the scale.
        /// </summary>
        [Description("The data format.")]
        [DefaultValue(ScaleMettlerToledoIND570.DataFormat.StandardContinuousOutput)]
        public ScaleMettlerToledoIND570.DataFormat DataFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Read only for the standard format; the 11-byte parser ignores it. When false, the
        /// standard weight is read without the status bytes' decimal point or minus sign.
        /// </summary>
        [Description("Whether to parse Status Bytes to retrieve extra info about the weight (decimal point location, sign, UOM, etc).")]
        [DefaultValue(false)]
        public bool ParseStatusBytes
        {
            get;
            set;
        }
    }
}
