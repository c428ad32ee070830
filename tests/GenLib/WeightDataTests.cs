/*
 * Checks how WeightData parses amount and unit text, converts between the five units Kg, Lb, Ton,
 * Tonne and Gramme, compares and adds weights across units, and builds display text in
 * GetStandardWeightText. Conversions use 1016.0469 kg, one long ton of 2240 lb, as the reference
 * mass, so each unit pair can be checked against round numbers.
 */
using GenLib.Periphery.Scale;
using Xunit;

namespace Tests.GenLib
{
    public class WeightDataTests
    {
        [Fact]
        public void TryParseReadsAmountsAndUnits()
        {
            WeightData w;
            // A bare number defaults to Kg.
            Assert.True(WeightData.TryParse("12.5", out w));
            Assert.Equal(12.5f, w.Amount);
            Assert.Equal(UnitOfMessure.Kg, w.Unit);
            Assert.True(WeightData.TryParse("4300.7 lbs", out w));
            Assert.Equal(4300.7f, w.Amount);
            Assert.Equal(UnitOfMessure.Lb, w.Unit);
            Assert.True(WeightData.TryParse("314kgs", out w));
            Assert.Equal(314f, w.Amount);
            // A comma followed by three digits is read as a thousands separator (4,300 is 4300),
            // while in "1,5 t" it acts as the decimal point, giving 1.5.
            Assert.True(WeightData.TryParse("4,300 kg", out w));
            Assert.Equal(4300f, w.Amount);
            Assert.True(WeightData.TryParse("1,5 t", out w));
            Assert.Equal(1.5f, w.Amount);
            Assert.Equal(UnitOfMessure.Tonne, w.Unit);
            // The two-argument form takes the unit separately; "ton" maps to Ton, whereas "t"
            // above maps to Tonne.
            Assert.True(WeightData.TryParse("2", "ton", out w));
            Assert.Equal(UnitOfMessure.Ton, w.Unit);

            // Parsing fails with no number, an unknown unit, empty or null text, or an empty unit
            // string.
            Assert.False(WeightData.TryParse("kg", out w));
            Assert.False(WeightData.TryParse("12 stone", out w));
            Assert.False(WeightData.TryParse("", out w));
            Assert.False(WeightData.TryParse(null, out w));
            Assert.False(WeightData.TryParse("12", "", out w));
        }

        [Fact]
        public void ConvertToCoversEveryUnitPair()
        {
            var kg = new WeightData(1016.0469f, UnitOfMessure.Kg);
            // The last argument is the number of decimal places compared.
            Assert.Equal(2240f, kg.ConvertTo(UnitOfMessure.Lb).Amount, 1);
            Assert.Equal(1f, kg.ConvertTo(UnitOfMessure.Ton).Amount, 3);
            Assert.Equal(1.016047f, kg.ConvertTo(UnitOfMessure.Tonne).Amount, 5);
            // Grammes are divided by 1000 so the two-decimal precision applies at the kilogram
            // scale rather than to a seven-digit value.
            Assert.Equal(1016.047f, kg.ConvertTo(UnitOfMessure.Gramme).Amount / 1000, 2);

            var ton = new WeightData(1, UnitOfMessure.Ton);
            Assert.Equal(2240f, ton.ConvertTo(UnitOfMessure.Lb).Amount, 3);
            Assert.Equal(1016.047f, ton.ConvertTo(UnitOfMessure.Kg).Amount, 2);
            Assert.Equal(1.016047f, ton.ConvertTo(UnitOfMessure.Tonne).Amount, 5);
            Assert.Equal(1016.047f, ton.ConvertTo(UnitOfMessure.Gramme).Amount / 1000, 2);

            var lb = new WeightData(2240, UnitOfMessure.Lb);
            Assert.Equal(1f, lb.ConvertTo(UnitOfMessure.Ton).Amount, 5);
            Assert.Equal(1016.047f, lb.ConvertTo(UnitOfMessure.Kg).Amount, 2);
            Assert.Equal(1.016047f, lb.ConvertTo(UnitOfMessure.Tonne).Amount, 5);
            Assert.Equal(1016.047f, lb.ConvertTo(UnitOfMessure.Gramme).Amount / 1000, 2);

            var tonne = new WeightData(2, UnitOfMessure.Tonne);
            Assert.Equal(2000f, tonne.ConvertTo(UnitOfMessure.Kg).Amount);
            // 2 tonnes is 2000 kg; divided by 0.45359237 kg per pound that gives 4409.245 lb, and
            // divided by 1016.0469 kg per ton it gives 1.968413 ton.
            Assert.Equal(4409.245f, tonne.ConvertTo(UnitOfMessure.Lb).Amount, 2);
            Assert.Equal(1.968413f, tonne.ConvertTo(UnitOfMessure.Ton).Amount, 5);
            Assert.Equal(2000000f, tonne.ConvertTo(UnitOfMessure.Gramme).Amount);

            var gramme = new WeightData(500, UnitOfMessure.Gramme);
            Assert.Equal(0.5f, gramme.ConvertTo(UnitOfMessure.Kg).Amount);
            Assert.Equal(1.102311f, gramme.ConvertTo(UnitOfMessure.Lb).Amount, 5);
            // 500 g divided by 1016046.9 g per ton is about 0.0004921 ton.
            Assert.Equal(0.0004921f, gramme.ConvertTo(UnitOfMessure.Ton).Amount, 6);
            Assert.Equal(0.0005f, gramme.ConvertTo(UnitOfMessure.Tonne).Amount);
        }

        [Fact]
        public void WeightsCompareAcrossUnitsAndFormatForDisplay()
        {
            var oneKg = new WeightData(1, UnitOfMessure.Kg);
            var grams = new WeightData(1000, UnitOfMessure.Gramme);
            // Equality compares mass across units: 1 kg equals 1000 g.
            Assert.True(oneKg == grams);
            Assert.True(new WeightData(2, UnitOfMessure.Kg) > grams);
            // The sum of 1 kg and 1000 g is 2, and it comes out in kg.
            Assert.Equal(2f, (oneKg + grams).Amount);
            Assert.Equal(UnitOfMessure.Kg, (oneKg + grams).Unit);
            var gross = oneKg;
            gross.WeightType = WeightType.Gross;
            // WeightType takes part in equality, and ConvertTo carries it over to its result.
            Assert.False(gross == oneKg);
            Assert.Equal(WeightType.Gross, gross.ConvertTo(UnitOfMessure.Lb).WeightType);

            // Kilograms are rounded to whole units with a thousands separator (1234.6 becomes
            // 1,235), tonnes are shown to three decimals, and a zero weight shows as N/A.
            Assert.Equal("1,235 kg", WeightData.GetStandardWeightText(new WeightData(1234.6f)));
            Assert.Equal("1.500 t", WeightData.GetStandardWeightText(new WeightData(1.5f, UnitOfMessure.Tonne)));
            Assert.Equal("N/A", WeightData.GetStandardWeightText(WeightData.Zero));
        }
    }
}
