/*
 * Tests what ScaleDevice adds on top of a parsed weight. ScaleFixture starts a scale over a
 * provider connected to a local server and feeds it raw frames. The behaviours covered are
 * once-a-second sampling of WeightUpdated, threshold alerts with a delay, weight differences
 * against a previous weight, history recording, display-unit text, status changes, sending, and
 * detaching on Dispose. Elphinstone and Iconix build the frame text for each indicator, so the
 * tests can feed plain kilogram numbers; _updates supplies the WeightUpdated arguments that the
 * tests take.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GenLib;
using GenLib.Periphery;
using GenLib.Periphery.Scale;
using Xunit;

namespace Tests.GenLib
{
    public class ScaleDeviceTests : ScaleFixture
    {
        /// <summary>
        /// Every Elphinstone frame ends with this separator.
        /// </summary>
        const string Sep = "\u0002\u0003\n\r";

        /// <summary>
        /// Worked example: 1000 kg becomes "001000.00", then the channel "01", then the separator.
        /// </summary>
        static string Elphinstone(float kg)
        {
            return kg.ToString("000000.00", System.Globalization.CultureInfo.InvariantCulture) + "01" + Sep;
        }

        static string Iconix(float kg)
        {
            // Worked example: 12.5 kg becomes "ST,GS,+0012.50kg" followed by CRLF.
            return "ST,GS,+" + kg.ToString("0000.00", System.Globalization.CultureInfo.InvariantCulture) + "kg\r\n";
        }

        [Fact]
        public void WeightUpdatedIsSampledToOneEventASecond()
        {
            Start(p => new ScaleIconixLC44(p));
            Feed(Iconix(1));
            WeightUpdatedEventArgs update;
            // The first frame's update is taken here, so the sampling below starts from an empty
            // queue.
            Assert.True(_updates.TryTake(out update, 5000));

            // Five frames sent within a second are expected to collapse into one update carrying
            // the last weight, 14. No second update should follow within 1.5 s.
            for (int kg = 10; kg < 15; kg++) Feed(Iconix(kg));
            Assert.True(_updates.TryTake(out update, 5000));
            Assert.Equal(14f, update.Weight.Amount);
            Assert.False(_updates.TryTake(out update, 1500));
        }

        [Fact]
        public void WeightAlertTurnsOnAndOffAfterTwoSecondsPastTheThreshold()
        {
            var scale = Start(p => new ScaleIconixLC44(p));
            scale.WeightAlertThresholdInKg = 100;
            var alerts = new List<string>();
            scale.WeightAlertActivated += (s, e) => alerts.Add("on");
            scale.WeightAlertDeactivated += (s, e) => alerts.Add("off");

            // The scale repeats the same stable weight.
            for (int i = 0; i < 9 && alerts.Count == 0; i++)
            {
                // The same 150 kg is resent every half second for up to 4.5 s, stopping once the
                // alert fires. The weight must stay over the 100 kg threshold for about two
                // seconds before "on".
                Feed(Iconix(150));
                Thread.Sleep(500);
            }
            Assert.Equal(new[] { "on" }, alerts);
            Assert.True(scale.WeightIsOverThreshold);

            for (int i = 0; i < 9 && alerts.Count == 1; i++)
            {
                // Dropping to 50 kg must likewise stay under the threshold before "off" is raised.
                Feed(Iconix(50));
                Thread.Sleep(500);
            }
            Assert.Equal(new[] { "on", "off" }, alerts);
        }

        [Fact]
        public void WeightDifferenceAndTheUnderbodyBaselineRecapture()
        {
            var scale = Start(p => new ScaleElphinstone(p, false));
            var added = new List<float>();
            scale.WeightAdded += (s, e) => added.Add(e.Weight.Amount);

            Feed(Elphinstone(1000));
            // Worked example: 1000 minus the previous 0 gives 1000, then 1500 minus 1000 gives
            // 500. Each difference raises WeightAdded and becomes the new previous weight.
            Assert.Equal(1000f, scale.AddWeightDifference().Amount);
            Feed(Elphinstone(1500));
            Assert.Equal(500f, scale.AddWeightDifference().Amount);
            Assert.Equal(new[] { 1000f, 500f }, added);
            Assert.Equal(1500f, scale.PreviousWeight.Amount);

            // After the reset, the previous weight is 0. For this Elphinstone scale the next
            // frame, 1700, is taken as the new baseline, so 1900 later gives a difference of 200.
            scale.ResetPreviousWeight();
            Assert.Equal(0f, scale.PreviousWeight.Amount);
            Feed(Elphinstone(1700));
            Assert.Equal(1700f, scale.PreviousWeight.Amount);
            Feed(Elphinstone(1900));
            Assert.Equal(200f, scale.WeightDifference.Amount);
        }

        [Fact]
        public void ResetPreviousWeightOnAScaleNotUnderTheBodyKeepsZero()
        {
            // On the Iconix scale, the reset leaves the previous weight at 0, so the difference is
            // the full 400.
            var scale = Start(p => new ScaleIconixLC44(p));
            Feed(Iconix(300));
            scale.ResetPreviousWeight();
            Feed(Iconix(400));
            Assert.Equal(0f, scale.PreviousWeight.Amount);
            Assert.Equal(400f, scale.WeightDifference.Amount);
        }

        [Fact]
        public void HistoryKeepsTheRecordedWeights()
        {
            var scale = Start(p => new ScaleIconixLC44(p));
            Feed(Iconix(1));
            // Recording starts only now, so weight 1 is left out. The repeated 3 is stored once,
            // giving [2, 3].
            scale.RecordHistoryData = true;
            Feed(Iconix(2));
            Feed(Iconix(3));
            Feed(Iconix(3));
            Assert.Equal(new[] { 2f, 3f }, scale.HistoryData.Select(h => h.Weight.Amount));
        }

        [Fact]
        public void WeightInDisplayUnitFollowsTheConfig()
        {
            Config.Vars.DisplayWeightUnit = UnitOfMessure.Tonne;
            // 1500 kg is shown in tonnes with three decimals.
            Assert.Equal("1.500 t", ScaleDevice.GetWeightInDisplayUom(1500f));
            Config.Vars.DisplayWeightUnit = UnitOfMessure.Lb;
            // 1 t is about 2204.6 lb, which is shown rounded and grouped as "2,205 lb".
            Assert.Equal("2,205 lb", ScaleDevice.GetWeightInDisplayUom(new WeightData(1, UnitOfMessure.Tonne)));
        }

        [Fact]
        public void StatusFollowsTheConnectionAndItsErrors()
        {
            var statuses = new BlockingCollection<PeripheryDeviceStatus>();
            var errors = new BlockingCollection<System.IO.ErrorEventArgs>();
            var scale = Start(p =>
            {
                var s = new ScaleIconixLC44(p);
                s.StatusChanged += (o, e) => statuses.Add(e.NewStatus);
                s.ErrorOccurred += (o, e) => errors.Add(e);
                return s;
            });
            Assert.Equal(PeripheryDeviceStatus.Connected, scale.Status);

            // Disposing the server drops the connection, which is expected to raise ErrorOccurred
            // and leave the status at ErrorOccured.
            _server.Dispose();
            System.IO.ErrorEventArgs error;
            Assert.True(errors.TryTake(out error, 5000));
            Assert.Equal(PeripheryDeviceStatus.ErrorOccured, scale.Status);

            scale.Disconnect();
            // The expected full order: connect, the error, then the explicit disconnect.
            Assert.Equal(new[] { PeripheryDeviceStatus.Connecting, PeripheryDeviceStatus.Connected, PeripheryDeviceStatus.ErrorOccured,
                PeripheryDeviceStatus.Disconnecting, PeripheryDeviceStatus.Disconnected }, statuses.ToArray());
        }

        [Fact]
        public void SendReachesTheScaleAndReportsFailure()
        {
            var scale = Start(p => new ScaleIconixLC44(p));
            // Send returns null when it succeeds, and the scale's bytes reach the server
            // unchanged. A null string also returns null.
            Assert.Null(scale.Send("P\r\n"));
            Assert.Equal(new byte[] { (byte)'P', 13, 10 }, _server.Receive(3));
            Assert.Null(scale.Send((string)null));

            scale.Disconnect();
            // Once disconnected, Send returns a non-null failure result.
            Assert.NotNull(scale.Send("P\r\n"));

            // Connected again, the scale reads the indicator again.
            scale.Connect();
            // The server side must accept the new connection before a frame can be fed and parsed.
            _server.Accept();
            Assert.True(Feed(Iconix(7)).Succeed);
        }

        [Fact]
        public void DisposeDetachesTheScaleAndDisconnects()
        {
            var scale = Start(p => new ScaleIconixLC44(p));
            int parsedAfterDispose = 0;
            // The handler is attached after Dispose, so any count here would come from parsing by
            // a disposed scale.
            scale.Dispose();
            scale.PayloadParseCompleted += (s, e) => parsedAfterDispose++;
            Assert.Equal(PeripheryDeviceStatus.Disconnected, _provider.Status);

            var lines = new BlockingCollection<string>();
            _provider.TextReceived += (s, e) => lines.Add(e.Text);
            // The provider still delivers text after being reconnected on its own. The disposed
            // scale neither parses it nor changes its latest weight.
            _provider.Connect();
            _server.Accept();
            _server.Send(Iconix(5));
            string line;
            Assert.True(lines.TryTake(out line, 5000));
            Assert.Equal(0, parsedAfterDispose);
            Assert.Equal(0f, scale.LatestWeight.Weight.Amount);
        }
    }
}
