/*
 * Checks how each indicator's parser turns raw frames into weights, units and events. The formats
 * are Iconix LC44 text lines, LoadRite LR920 add and subtract records, Elphinstone fixed-width
 * frames with a channel, and Mettler Toledo IND570 binary packets in standard and eleven-byte
 * layouts. Each fact starts a scale through ScaleFixture, feeds text or bytes, then reads
 * LatestWeight or the parse result's Succeed and FailReason. The Elphinstone reconnect fact sends
 * no data at all and relies on the no-data timeout to cycle the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GenLib.Periphery;
using GenLib.Periphery.Scale;
using Xunit;

namespace Tests.GenLib
{
    public class ScaleTests : ScaleFixture
    {
        /// <summary>
        /// Amounts are floats, so they are compared to three decimal places.
        /// </summary>
        static void AssertWeight(float amount, UnitOfMessure unit, WeightData actual)
        {
            Assert.Equal(amount, actual.Amount, 3);
            Assert.Equal(unit, actual.Unit);
        }

        [Fact]
        public void IconixFramesGiveWeightsUnitsAndOverload()
        {
            var scale = Start(p => new ScaleIconixLC44(p));
            int overloads = 0;
            scale.OverLoaded += (s, e) => overloads++;

            // GS gives a gross weight and NT a net one. The unit suffix kg, LB or " T" sets the
            // unit, and the sign is kept.
            Assert.True(Feed("ST,GS,+0012.50kg\r\n").Succeed);
            AssertWeight(12.5f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
            Assert.Equal(WeightType.Gross, scale.LatestWeight.Weight.WeightType);

            Assert.True(Feed("US,NT,-0100.00LB\r\n").Succeed);
            AssertWeight(-100f, UnitOfMessure.Lb, scale.LatestWeight.Weight);
            Assert.Equal(WeightType.Net, scale.LatestWeight.Weight.WeightType);

            Assert.True(Feed("ST,GS,+0001.25 T\r\n").Succeed);
            AssertWeight(1.25f, UnitOfMessure.Tonne, scale.LatestWeight.Weight);

            // OL raises OverLoaded once and leaves the last weight unchanged.
            Assert.True(Feed("OL\r\n").Succeed);
            Assert.Equal(1, overloads);
            AssertWeight(1.25f, UnitOfMessure.Tonne, scale.LatestWeight.Weight);

            // A bad digit fails weight parsing. A frame with too few fields counts as an unknown
            // format.
            var bad = Feed("ST,GS,+00x2.50kg\r\n");
            Assert.False(bad.Succeed);
            Assert.Contains("Failed to parse weight", bad.FailReason);
            Assert.StartsWith("Unknown format", Feed("ST,GS\r\n").FailReason);
        }

        [Fact]
        public void LoadRiteRecordsRaiseAddedOrSubtractedThenTheUpdate()
        {
            var scale = Start(p => new ScaleLoadRiteLR920(p));
            var events = new List<string>();
            // The event text records LatestWeight at the moment WeightAdded fires. It is expected
            // to still read 0 kg, so the added event comes before the latest weight is updated.
            scale.WeightAdded += (s, e) => events.Add("added " + ((ScaleLoadRiteLR920.LoadRiteWeightEventArgs)e).SequenceNumber + " " + e.Weight + " latest " + scale.LatestWeight.Weight);
            scale.WeightSubtracted += (s, e) => events.Add("subtracted " + e.Weight);

            Assert.True(Feed("AD 12 1500.5 kg\r\n").Succeed);
            AssertWeight(1500.5f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
            Assert.True(Feed("SB 13 200 lb\r\n").Succeed);
            AssertWeight(200f, UnitOfMessure.Lb, scale.LatestWeight.Weight);
            Assert.Equal(new[] { "added 12 1500.5 kg latest 0 kg", "subtracted 200 lb" }, events);

            // A record without a weight fails, and an unrecognised code such as XY is reported as
            // an unknown format.
            Assert.False(Feed("AD 1\r\n").Succeed);
            var unknown = Feed("XY 14 10 kg\r\n");
            Assert.False(unknown.Succeed);
            Assert.StartsWith("Unknown format", unknown.FailReason);
        }

        [Fact]
        public void ElphinstoneFramesGiveWeightPerChannel()
        {
            var scale = Start(p => new ScaleElphinstone(p, false));
            const string sep = "\u0002\u0003\n\r";

            // The first nine characters, "001234.50", are the weight and the next two, "01", are
            // the channel.
            Assert.True(Feed("001234.5001" + sep).Succeed);
            Assert.Equal(1234.5f, scale.CurrentWeight.Amount);
            Assert.Equal(1, scale.Channel);
            Assert.True(Feed("001234.5002" + sep).Succeed);
            Assert.Equal(2, scale.Channel);
            AssertWeight(1234.5f, UnitOfMessure.Kg, scale.LatestWeight.Weight);

            // A frame shorter than the fixed width fails on length, and non-digit channel
            // characters fail channel parsing. A timeout of 1 is out of range, while 2 is accepted
            // below.
            Assert.StartsWith("Invalid length", Feed("1234.5" + sep).FailReason);
            Assert.StartsWith("Failed to parse channel", Feed("001234.50xx" + sep).FailReason);
            Assert.Throws<ArgumentOutOfRangeException>(() => scale.NoDataTimeout = 1);
        }

        [Fact]
        public void ElphinstoneReconnectsWhenNoDataArrives()
        {
            var statuses = new BlockingCollection<PeripheryDeviceStatus>();
            Start(p =>
            {
                p.StatusChanged += (s, e) => statuses.Add(e.NewStatus);
                // No data is ever sent, so after the 2-second timeout the scale is expected to
                // disconnect and connect again.
                return new ScaleElphinstone(p) { NoDataTimeout = 2 };
            });

            // The reconnection needs a second Accept on the server within ten seconds.
            Assert.True(Task.Run(() => _server.Accept()).Wait(10000));
            Assert.True(Wait.For(() => statuses.Count >= 6));
            Assert.Equal(new[] { PeripheryDeviceStatus.Connecting, PeripheryDeviceStatus.Connected, PeripheryDeviceStatus.Disconnecting,
                PeripheryDeviceStatus.Disconnected, PeripheryDeviceStatus.Connecting, PeripheryDeviceStatus.Connected }, statuses.Take(6).ToArray());
        }

        /// <summary>
        /// The packet is STX 0x02, then three status bytes, then the six given digits, six zero
        /// digits and a carriage return, and finally a zero byte.
        /// </summary>
        static byte[] Standard(byte b1, byte b2, byte b3, string digits)
        {
            var packet = new List<byte> { 0x02, b1, b2, b3 };
            packet.AddRange(Encoding.ASCII.GetBytes(digits + "000000\r"));
            packet.Add(0x00);
            return packet.ToArray();
        }

        [Fact]
        public void MettlerStandardOutputWithStatusBytes()
        {
            var scale = Start(p => new ScaleMettlerToledoIND570(p));
            // With status bytes parsed, the digits get the decimal shift, sign, weight type and
            // unit they describe.
            scale.Settings.ParseStatusBytes = true;

            // two decimals, gross, negative, in motion, kg
            Feed(Standard(0x24, 0x1B, 0x20, "001234"));
            // Worked example: "001234" with two decimals gives 12.34, made negative as -12.34 kg.
            AssertWeight(-12.34f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
            WeightUpdatedEventArgs update;
            Assert.True(_updates.TryTake(out update, 5000));
            Assert.True(update.IsMotion);

            Assert.Equal(WeightType.Gross, scale.LatestWeight.Weight.WeightType);
            // one zero appended, lb, net
            Feed(Standard(0x21, 0x00, 0x20, "001234"));
            // One appended zero turns 1234 into 12340.
            AssertWeight(12340f, UnitOfMessure.Lb, scale.LatestWeight.Weight);
            Assert.Equal(WeightType.Net, scale.LatestWeight.Weight.WeightType);
            // no decimal shift, grammes, tonnes and tons
            Feed(Standard(0x22, 0x00, 0x21, "001500"));
            AssertWeight(1500f, UnitOfMessure.Gramme, scale.LatestWeight.Weight);
            Feed(Standard(0x22, 0x00, 0x22, "000002"));
            AssertWeight(2f, UnitOfMessure.Tonne, scale.LatestWeight.Weight);
            Feed(Standard(0x22, 0x00, 0x26, "000003"));
            AssertWeight(3f, UnitOfMessure.Ton, scale.LatestWeight.Weight);
            // an unsupported unit raises no update
            Feed(Standard(0x22, 0x00, 0x23, "000004"));
            // The unsupported unit leaves the previous 3 ton reading in place.
            AssertWeight(3f, UnitOfMessure.Ton, scale.LatestWeight.Weight);
        }

        [Fact]
        public void MettlerStandardOutputWithoutStatusBytesAndItsFraming()
        {
            var scale = Start(p => new ScaleMettlerToledoIND570(p));
            // Without status-byte parsing, "001234" is read as 1234 kg, with no shift or sign.
            Feed(Standard(0x24, 0x1B, 0x21, "001234"));
            AssertWeight(1234f, UnitOfMessure.Kg, scale.LatestWeight.Weight);

            var packet = Standard(0x22, 0x00, 0x20, "000777");
            // The first seven bytes alone are an incomplete packet and change nothing. They are
            // expected to be held until the remaining bytes complete it.
            Feed(packet.Take(7).ToArray());
            AssertWeight(1234f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
            Feed(packet.Skip(7).ToArray());
            AssertWeight(777f, UnitOfMessure.Kg, scale.LatestWeight.Weight);

            // Bytes before the STX are skipped, so the packet after the noise still parses.
            Feed(Encoding.ASCII.GetBytes("noise").Concat(Standard(0x22, 0x00, 0x20, "000888")).ToArray());
            AssertWeight(888f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
        }

        [Fact]
        public void MettlerCustomisedElevenByteFormat()
        {
            var scale = Start(p => new ScaleMettlerToledoIND570(p));
            // In this layout each packet is STX followed by ten characters.
            scale.Settings.DataFormat = ScaleMettlerToledoIND570.DataFormat.Customised11Bytes;

            // An unreadable packet does not hold back the packets after it.
            var packets = new List<byte>();
            packets.Add(0x02);
            packets.AddRange(Encoding.ASCII.GetBytes("  12x.45  "));
            packets.Add(0x02);
            packets.AddRange(Encoding.ASCII.GetBytes("  123.45M "));
            packets.Add(0x02);
            packets.AddRange(Encoding.ASCII.GetBytes("   99.50  "));
            // The bytes sent are unreadable "12x.45", then "123.45M", then "99.50". The latest
            // weight is expected to be the last packet's 99.5 kg.
            Feed(packets.ToArray());
            AssertWeight(99.5f, UnitOfMessure.Kg, scale.LatestWeight.Weight);
            WeightUpdatedEventArgs update;
            // The update taken carries 99.5 with no motion flag.
            Assert.True(_updates.TryTake(out update, 5000));
            Assert.Equal(99.5f, update.Weight.Amount);
            Assert.False(update.IsMotion);
        }
    }
}
