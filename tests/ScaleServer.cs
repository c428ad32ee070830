/*
 * Listens on a loopback port chosen by the system, accepts one connection and exchanges raw bytes
 * or ASCII text over it. Accept must run before Send or Receive, because the client is only set
 * there.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Plays a scale indicator on 127.0.0.1: accepts the provider's connection and sends frames.
    /// </summary>
    public sealed class ScaleServer : IDisposable
    {
        /// <summary>
        /// Port 0 asks the system for any free port, and the Port property reads the actual number
        /// back after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient _client;

        public ScaleServer()
        {
            _listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Accept()
        {
            _client = _listener.AcceptTcpClient();
        }

        public void Send(byte[] data)
        {
            _client.GetStream().Write(data, 0, data.Length);
            _client.GetStream().Flush();
        }

        public void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        public byte[] Receive(int count)
        {
            var data = new byte[count];
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until count
            // bytes are filled.
            int read = 0;
            while (read < count) read += _client.GetStream().Read(data, read, count - read);
            return data;
        }

        public void Dispose()
        {
            // The client is still null if Accept never ran.
            if (_client != null) _client.Close();
            _listener.Stop();
        }
    }
}
