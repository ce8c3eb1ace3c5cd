/*
 * Runs a loopback HTTP proxy on an OS-chosen port and serves each accepted connection on its own
 * background thread. Each connection reads one request line and its headers, checks
 * Proxy-Authorization when credentials were given, records the URL, then fetches it directly with
 * the feed host rewritten to 127.0.0.1. The fetched body, or an empty 407 or 404, is sent with
 * Connection: close, so each connection carries one request. Dispose stops the listener, which
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AppUpdater.Tests
{
    /// <summary>
    /// An HTTP proxy on 127.0.0.1 for the proxy job: forwards GETs and records their URLs; with credentials it answers
    /// 407 to a request without them.
    /// </summary>
    public class TestProxy : IDisposable
    {
        /// <summary>The name under which the proxy reaches 127.0.0.1.</summary>
        public const string FeedHost = "feed.test";

        /// <summary>
        /// Port 0 lets the OS pick a free port, which the constructor reads back into Port after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _authorization;

        public TestProxy(string userAndPassword)
        {
            // Null means no check; otherwise this holds the exact header value a request must
            // carry, "Basic " plus the base64 of the given string.
            _authorization = userAndPassword == null ? null : "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(userAndPassword));
            Requests = new List<string>();
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }
        public List<string> Requests { get; private set; }

        private void Accept()
        {
            try
            {
                // Ends only when Dispose stops the listener, making AcceptTcpClient throw the
                // SocketException caught below.
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string url = reader.ReadLine().Split(' ')[1];
                bool authorized = _authorization == null;
                for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                {
                    // Headers end at the blank line; one exact match is enough to authorize.
                    authorized |= header == "Proxy-Authorization: " + _authorization;
                }
                if (!authorized)
                {
                    Answer(stream, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"", new byte[0]);
                    return;
                }
                // Several Serve threads may add at once, so the shared list is locked.
                lock (Requests)
                {
                    Requests.Add(url);
                }
                try
                {
                    // The rewrite matches only the host followed by a port; Proxy null sends the
                    // request straight to the origin.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Replace("//" + FeedHost + ":", "//127.0.0.1:"));
                    request.Proxy = null;
                    using (WebResponse response = request.GetResponse())
                    using (MemoryStream body = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(body);
                        Answer(stream, "200 OK", body.ToArray());
                    }
                }
                catch (WebException)
                {
                    // Any WebException, including error statuses from the origin, becomes an empty
                    // 404.
                    Answer(stream, "404 Not Found", new byte[0]);
                }
            }
        }

        private static void Answer(Stream stream, string status, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
