using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GenLib.Periphery.Scale
{
    /// <summary>
    /// Describes a weight in kg / ton / lb with automatic conversion between units.
    /// WeightData items also provide friendly ToString() text, and Parse() method.
    /// UOM is Kilogram by default.
    /// </summary>
    [Serializable]
    public struct WeightData
    {
        /// <summary>
        /// Amounts are parsed with en-US rules first so "." is the decimal point whatever the
        /// machine locale is.
        /// </summary>
        private static CultureInfo _enUSCulture = new CultureInfo("en-US");
        public static CultureInfo DefaultCulture { get { return _enUSCulture; } }

        /// <summary>
        /// Default struct is 0 in the enum's default unit with default weight type; the summary
        /// calls this kg.
        /// </summary>
        private static WeightData _zero = new WeightData();
        /// <summary>
        /// WeightData.Zero holds 0 kg
        /// </summary>
        public static WeightData Zero { get { return _zero; } }

        public WeightType WeightType;

        /// <summary>
        /// Weight amount, expressed in Unit
        /// </summary>
        public float Amount;

        /// <summary>
        /// Unit of the Amount value
        /// </summary>
        public UnitOfMessure Unit;

        /// <summary>
        /// Allowed implicit conversions from int and float to WeightData in kg, WeightData to float amount
        /// </summary>
        /// <param name="kg"></param>
        /// <returns></returns>
        public static implicit operator WeightData(int kg)
        {
            return new WeightData(kg);
        }

        public static implicit operator WeightData(float kg)
        {
            return new WeightData(kg);
        }

        /// <summary>
        /// Use operator overloading to define add/subtract method
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static WeightData operator +(WeightData a, WeightData b)
        {
            // The result keeps the left operand's unit, type and converts the right operand into
            // it, e.g. 1 kg + 1000 g = 2 kg.
            if (a.Unit != b.Unit)
            {
                b = b.ConvertTo(a.Unit);
            }
            a.Amount += b.Amount;
            return a;
        }

        public static WeightData operator -(WeightData a, WeightData b)
        {
            if (a.Unit != b.Unit)
            {
                b = b.ConvertTo(a.Unit);
            }
            a.Amount -= b.Amount;
            return a;
        }

        /// <summary>
        /// Equality operator implementations
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool operator ==(WeightData a, WeightData b)
        {
            // Compares after converting a to b's unit, and also requires matching weight type.
            // Float rounding in conversion can make equal weights in different units compare
            // unequal.
            return (a.ConvertTo(b.Unit)).Amount == b.Amount && a.WeightType == b.WeightType;
        }

        public static bool operator !=(WeightData a, WeightData b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Hash code built from amount, unit and weight type
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hash uses the amount in kg, so weights that are equal across units (1 kg and 1000 g)
            // hash alike.
            return this.AmountInKg.GetHashCode() + this.WeightType.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is WeightData))
            {
                return false;
            }
            return ((WeightData)obj) == this;
        }

        public static bool operator >(WeightData a, WeightData b)
        {
            // Ordering compares only amounts after conversion; weight type is ignored here, unlike
            // ==.
            return (a.ConvertTo(b.Unit)).Amount > b.Amount;
        }

        public static bool operator >=(WeightData a, WeightData b)
        {
            return (a.ConvertTo(b.Unit)).Amount >= b.Amount;
        }

        public static bool operator <(WeightData a, WeightData b)
        {
            return (a.ConvertTo(b.Unit)).Amount < b.Amount;
        }

        public static bool operator <=(WeightData a, WeightData b)
        {
            return (a.ConvertTo(b.Unit)).Amount <= b.Amount;
        }

        public bool IsZero
        {
            get
            {
                return this.Amount == 0;
            }
        }

        #region instance members

        /// <summary>
        /// Creates a WeightData instance in Kilograms
        /// </summary>
        /// <param name="amountInKg">amount</param>
        public WeightData(float amountInKg)
            : this(amountInKg, UnitOfMessure.Kg)
        {
        }

        /// <summary>
        /// Creates a WeightData instance of the specified unit type
        /// </summary>
        /// <param name="amount">amount</param>
        /// <param name="unit">unit of amount</param>
        public WeightData(float amount, UnitOfMessure unit)
        {
            // Every constructed weight starts as Net, while the default struct and Zero take the
            // enum default.
            this.WeightType = WeightType.Net;
            this.Amount = amount;
            this.Unit = unit;
        }

        /// <summary>
        /// Keys are lower case; lookups lower-case the input first. Also used for suffix matching
        /// in TryParse, where shorter keys like "t" or "g" can match before longer ones.
        /// </summary>
        private static Dictionary<string, UnitOfMessure> _uomList = new Dictionary<string, UnitOfMessure>
        {
            {"kg", UnitOfMessure.Kg},
            {"kgs", UnitOfMessure.Kg},
            {"lb", UnitOfMessure.Lb},
            {"lbs", UnitOfMessure.Lb},
            {"tonne", UnitOfMessure.Tonne},
            {"tonnes", UnitOfMessure.Tonne},
            {"tn", UnitOfMessure.Tonne},
            {"t", UnitOfMessure.Tonne},
            {"ton", UnitOfMessure.Ton},
            {"tons", UnitOfMessure.Ton},
            {"g", UnitOfMessure.Gramme}
        };

        public static bool TryParseWeightAmount(string weightStr, out float amount)
        {
            // first try default number format inf (e.g. "4,300.7"); a "," counts as a group
            // separator only where three digits follow it, so "1,5" is left to the second attempt.
            NumberStyles styles = Regex.IsMatch(weightStr ?? "", @",(?!\d{3}(\D|$))") ? NumberStyles.Float : NumberStyles.Float | NumberStyles.AllowThousands;
            if (!float.TryParse(weightStr, styles, DefaultCulture, out amount))
            {
                // now try to parse with decimal operator = ","  (e.g. Spain, France use 4.300,7)
                NumberFormatInfo format = (NumberFormatInfo)DefaultCulture.NumberFormat.Clone();
                // Only the decimal separator changes and group separators are not accepted, so
                // "1,5" gives 1.5.
                format.NumberDecimalSeparator = ",";
                if (!float.TryParse(weightStr, NumberStyles.Float, format, out amount))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool TryParseUnitOfMeasurement(string uomStr, out UnitOfMessure uom)
        {
            // Kg is returned as the out value even on failure, so callers must check the result.
            uom = UnitOfMessure.Kg;
            if (string.IsNullOrEmpty(uomStr))
            {
                return false;
            }
            uomStr = uomStr.Trim().ToLower();
            // Unknown unit text returns false rather than falling back to kg.
            return _uomList.TryGetValue(uomStr, out uom);
        }

        public static bool TryParse(string weightStr, string unitStr, out WeightData result)
        {
            // On failure the result may be partly filled: a parsed amount stays set if only the
            // unit fails.
            result = new WeightData();

            if (weightStr == null) 
            { 
                return false; 
            }

            float amount;
            if (!TryParseWeightAmount(weightStr, out amount))
            {
                return false;
            }
            result.Amount = amount;

            UnitOfMessure uom;
            if (!TryParseUnitOfMeasurement(unitStr, out uom))
            {
                return false;
            }
            result.Unit = uom;

            return true;
        }

        /// <summary>
        /// Parses a string with both value and unit, see WeightData.Parse(string,string) for supported formats.
        /// </summary>
        /// <param name="s">The string to parse, if unit is missing, Kg is assumed</param>
        /// <param name="result">The parsed weight data</param>
        /// <returns></returns>
        public static bool TryParse(string s, out WeightData result)
        {
            // Accepts "12.5", "12.5 lb" or "12.5lb"; a missing unit means kg, and any token after
            // the unit is ignored.
            result = new WeightData();

            if (s == null)
            {
                return false;
            }

            s = s.Trim();
            string[] parts = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }

            float amount;
            UnitOfMessure uom = UnitOfMessure.Kg;

            if (!TryParseWeightAmount(parts[0], out amount))
            {
                // try combined string (e.g. "314kgs")
                string combined = parts[0].ToLower().Trim();
                // Each unit key the text ends with is tried in dictionary order; the text before
                // the key is the amount, and the first key whose amount parses wins.
                if (combined.Length >= 2)
                {
                    foreach (var kv in _uomList)
                    {
                        if (combined.EndsWith(kv.Key))
                        {
                            int unitPos = combined.LastIndexOf(kv.Key);
                            // unitPos > 0 requires some digits before the unit, so a bare unit
                            // like "kg" is rejected.
                            if (unitPos > 0 && TryParseWeightAmount(combined.Substring(0, unitPos), out amount))
                            {
                                result.Amount = amount;
                                result.Unit = kv.Value;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            result.Amount = amount;

            if (parts.Length > 1 && !TryParseUnitOfMeasurement(parts[1], out uom))
            {
                return false;
            }
            result.Unit = uom;

            return true;
        }

        /// <summary>
        /// Gets the value of the current WeightData instance in Kilogram
        /// </summary>
        public float AmountInKg
        {
            get
            {
                // Skips conversion when already in kg to avoid float rounding.
                return this.Unit == UnitOfMessure.Kg ? this.Amount : this.ConvertTo(UnitOfMessure.Kg).Amount;
            }
        }

        public override string ToString()
        {
            // Amount is formatted with the current culture, unlike parsing which tries en-US
            // first.
            return string.Format("{0} {1}", this.Amount, GetStandardUomText(Unit));
        }

        public static string GetStandardUomText(UnitOfMessure uom)
        {
            string unit = uom.ToString().ToLower();
            // Tonne and Gramme get short symbols; other units use the lower-case enum name, e.g.
            // "kg", "lb", "ton".
            if (uom == UnitOfMessure.Tonne) unit = "t";
            else if (uom == UnitOfMessure.Gramme) unit = "g";
            return unit;
        }

        public static string GetStandardWeightText(WeightData weight)
        {
            // Zero shows as "N/A", so a genuine zero reading is indistinguishable from no reading
            // in this text.
            if (weight.IsZero) return "N/A";
            string format = "{0:#,##0} {1}";
            // Tons and tonnes show three decimals; other units are rounded to whole numbers, e.g.
            // 1234.6 kg shows "1,235 kg".
            if (weight.Unit == UnitOfMessure.Ton || weight.Unit == UnitOfMessure.Tonne) format = "{0:#,##0.000} {1}";
            return string.Format(format, weight.Amount, GetStandardUomText(weight.Unit));
        }

        /// <summary>
        /// Converts to the specified unit
        /// </summary>
        /// <param name="targetUnit">target unit</param>
        /// <returns></returns>
        public WeightData ConvertTo(UnitOfMessure targetUnit)
        {
            return ConvertUnit(this, targetUnit);
        }

        /// <summary>
        /// Converts the specified WeightData instance to the specified unit. If already in the same unit, returns same object.
        /// </summary>
        /// <param name="source">source weight</param>
        /// <param name="targetUnit">target unit</param>
        /// <returns></returns>
        public static WeightData ConvertUnit(WeightData source, UnitOfMessure targetUnit)
        {
            float sourceAmount = source.Amount;
            UnitOfMessure sourceUnit = source.Unit;
            float targetAmount = 0;
            // Same unit returns the source unchanged; every other path builds a new value of the
            // source's WeightType.
            if (sourceUnit == targetUnit) return source;
            if (sourceUnit == UnitOfMessure.Kg)
            {
                switch (targetUnit)
                {
                    case UnitOfMessure.Lb:
                        targetAmount = KgToLb(sourceAmount);
                        break;
                    case UnitOfMessure.Ton:
                        // Ton here is the long ton of 2240 lb, e.g. 1016.05 kg ≈ 2240 lb = 1 ton.
                        targetAmount = KgToLb(sourceAmount) / 2240;
                        break;
                    case UnitOfMessure.Tonne:
                        targetAmount = sourceAmount / 1000;
                        break;
                    case UnitOfMessure.Gramme:
                        targetAmount = sourceAmount * 1000;
                        break;
                    default:
                        break;
                }
            }
            else if (sourceUnit == UnitOfMessure.Lb)
            {
                switch (targetUnit)
                {
                    case UnitOfMessure.Kg:
                        targetAmount = LbToKg(sourceAmount);
                        break;
                    case UnitOfMessure.Ton:
                        targetAmount = sourceAmount / 2240;
                        break;
                    case UnitOfMessure.Tonne:
                        targetAmount = LbToKg(sourceAmount) / 1000;
                        break;
                    case UnitOfMessure.Gramme:
                        targetAmount = LbToKg(sourceAmount) * 1000;
                        break;
                    default:
                        break;
                }

            }
            else if (sourceUnit == UnitOfMessure.Ton)
            {
                float sourceAmountInPound = sourceAmount * 2240;
                switch (targetUnit)
                {
                    case UnitOfMessure.Kg:
                        targetAmount = LbToKg(sourceAmountInPound);
                        break;
                    case UnitOfMessure.Lb:
                        targetAmount = sourceAmountInPound;
                        break;
                    case UnitOfMessure.Tonne:
                        targetAmount = LbToKg(sourceAmountInPound) / 1000;
                        break;
                    case UnitOfMessure.Gramme:
                        targetAmount = LbToKg(sourceAmountInPound) * 1000;
                        break;
                    default:
                        break;
                }
            }
            else if (sourceUnit == UnitOfMessure.Tonne)
            {
                float sourceAmountInKg = sourceAmount * 1000;
                switch (targetUnit)
                {
                    case UnitOfMessure.Kg:
                        targetAmount = sourceAmountInKg;
                        break;
                    case UnitOfMessure.Lb:
                        targetAmount = KgToLb(sourceAmountInKg);
                        break;
                    case UnitOfMessure.Ton:
                        targetAmount = KgToLb(sourceAmountInKg) / 2240;
                        break;
                    case UnitOfMessure.Gramme:
                        targetAmount = sourceAmountInKg * 1000;
                        break;
                    default:
                        break;
                }
            }
            else if (sourceUnit == UnitOfMessure.Gramme)
            {
                float sourceAmountInKg = sourceAmount / 1000;
                switch (targetUnit)
                {
                    case UnitOfMessure.Kg:
                        targetAmount = sourceAmountInKg;
                        break;
                    case UnitOfMessure.Lb:
                        targetAmount = KgToLb(sourceAmountInKg);
                        break;
                    case UnitOfMessure.Ton:
                        targetAmount = KgToLb(sourceAmountInKg) / 2240;
                        break;
                    case UnitOfMessure.Tonne:
                        targetAmount = sourceAmountInKg / 1000;
                        break;
                    default:
                        break;
                }
            }


            // Unhandled unit pairs leave targetAmount at 0, giving a zero weight in the target
            // unit.
            return new WeightData(targetAmount, targetUnit) { WeightType = source.WeightType };
        }

        private static float KgToLb(float kg)
        {
            return 2.2046225f * kg;
        }

        private static float LbToKg(float lb)
        {
            return 0.45359236f * lb;
        }
        #endregion
    }
}
