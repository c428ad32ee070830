/*
 * Connects to a device over TCP and feeds what it reads into DataProvider's framing. Connect opens
 * the socket, then starts a background reader thread bound to that one client. Disconnect clears
 * m_client before closing the client, and the reader compares its own client with m_client to tell
 * a deliberate close from a lost link.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace GenLib.Periphery.DataSource
{
    /// <summary>
    /// Data from a device on the network: a scale indicator or a serial-to-network converter.
    /// </summary>
    public class TcpDataProvider : DataProvider
    {
        private readonly string m_host;
        private readonly int m_port;
        private TcpClient m_client;

        public TcpDataProvider(string host, int port)
        {
            m_host = host;
            m_port = port;
        }

        public override void Connect()
        {
            Status = PeripheryDeviceStatus.Connecting;
            TcpClient client = new TcpClient();
            try
            {
                // Blocks the caller until connected. Only a SocketException is caught; it puts
                // Status back to Disconnected before the error is raised.
                client.Connect(m_host, m_port);
            }
            catch (SocketException ex)
            {
                Status = PeripheryDeviceStatus.Disconnected;
                OnErrorOccurred(ex);
                return;
            }
            m_client = client;
            Status = PeripheryDeviceStatus.Connected;
            new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
        }

        public override void Disconnect()
        {
            TcpClient client = m_client;
            if (client == null)
            {
                return;
            }
            Status = PeripheryDeviceStatus.Disconnecting;
            m_client = null;
            client.Close();
            Status = PeripheryDeviceStatus.Disconnected;
        }

        public override void Send(byte[] data)
        {
            // Writes on the current connection, so it needs a successful Connect with no
            // Disconnect since.
            m_client.GetStream().Write(data, 0, data.Length);
        }

        private void ReadLoop(TcpClient client)
        {
            byte[] buffer = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    OnDataReceived(buffer, count);
                }
                // A read of 0 bytes means the far end closed; turning it into an exception reports
                // it like any other read error.
                throw new IOException("The device closed the connection.");
            }
            catch (Exception ex)
            {
                // Reading ends with an error when Disconnect closes the socket; that is no fault.
                if (client == m_client)
                {
                    OnErrorOccurred(ex);
                }
            }
        }
    }
}
