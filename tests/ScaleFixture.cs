/*
 * Runs a ScaleDevice against a local ScaleServer over a TcpDataProvider and collects its
 * PayloadParseCompleted and WeightUpdated events in blocking queues. Derived fixtures call Start
 * with a factory for the device, then Feed raw text or bytes through the server and get back the
 * parse event each one produces.
 */
using System;
using System.Collections.Concurrent;
using GenLib;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A scale connected through a real TcpDataProvider to a ScaleServer, and the frames fed to it.
    /// </summary>
    public abstract class ScaleFixture : IDisposable
    {
        protected readonly ScaleServer _server = new ScaleServer();
        protected readonly BlockingCollection<ScaleDevice.PayloadParseCompletedEventArgs> _parsed = new BlockingCollection<ScaleDevice.PayloadParseCompletedEventArgs>();
        protected readonly BlockingCollection<WeightUpdatedEventArgs> _updates = new BlockingCollection<WeightUpdatedEventArgs>();
        protected TcpDataProvider _provider;
        protected ScaleDevice _scale;

        public void Dispose()
        {
            // The scale is disposed before the server, and Config.Vars is reset for later tests.
            if (_scale != null) _scale.Dispose();
            _server.Dispose();
            Config.Vars = new ConfigVars();
        }

        protected T Start<T>(Func<DataProvider, T> create) where T : ScaleDevice
        {
            // Connects to the server's port on the loopback address.
            _provider = new TcpDataProvider("127.0.0.1", _server.Port);
            T scale = create(_provider);
            _scale = scale;
            // Handlers are attached before Connect so no event from the first frames is missed.
            scale.PayloadParseCompleted += (s, e) => _parsed.Add(e);
            scale.WeightUpdated += (s, e) => _updates.Add(e);
            scale.Connect();
            _server.Accept();
            return scale;
        }

        protected ScaleDevice.PayloadParseCompletedEventArgs Feed(string text)
        {
            _server.Send(text);
            return NextParse();
        }

        protected ScaleDevice.PayloadParseCompletedEventArgs Feed(byte[] data)
        {
            _server.Send(data);
            return NextParse();
        }

        ScaleDevice.PayloadParseCompletedEventArgs NextParse()
        {
            ScaleDevice.PayloadParseCompletedEventArgs result;
            // Waits up to 5 seconds for the next parse event and fails with "no payload parsed" if
            // none arrives.
            Assert.True(_parsed.TryTake(out result, 5000), "no payload parsed");
            return result;
        }
    }
}
