/*
 * Runs a small HTTP server for tests. The constructor finds a free loopback port, starts
 * HttpListener on it and starts a background thread that answers each request by looking up its
 * path among the answers registered with Add. Add may be called while the server is running.
 * Dispose closes the listener, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Serves fixed answers by path on 127.0.0.1 with HttpListener.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, KeyValuePair<string, byte[]>> _answers = new Dictionary<string, KeyValuePair<string, byte[]>>();

        public FileServer()
        {
            // Binding port 0 and stopping again yields a port that was free a moment ago, which
            // HttpListener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public void Add(string path, string contentType, byte[] body)
        {
            // The lock guards the dictionary against the Serve thread; adding a path again
            // replaces its answer.
            lock (_answers) _answers[path] = new KeyValuePair<string, byte[]>(contentType, body);
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                KeyValuePair<string, byte[]> answer;
                bool found;
                // Only the path is matched, so a query string is ignored, and the lookup is
                // case-sensitive.
                lock (_answers) found = _answers.TryGetValue(context.Request.Url.AbsolutePath, out answer);
                // An unknown path gets 404 with an empty body.
                if (!found) context.Response.StatusCode = 404;
                else
                {
                    context.Response.ContentType = answer.Key;
                    // The length is set before the body is written, so the client knows where the
                    // body ends.
                    context.Response.ContentLength64 = answer.Value.Length;
                    context.Response.OutputStream.Write(answer.Value, 0, answer.Value.Length);
                }
                // Close sends the response and frees the loop for the next GetContext.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
