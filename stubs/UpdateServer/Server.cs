// Stand-in for the vendor's update server: the HTTP side. Serves the files of a published folder on
// 127.0.0.1 only (GET, with Content-Length; 404 otherwise) and logs each request line to stdout.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UpdateServer
{
    public class Server
    {
        private readonly string _root;
        private readonly int _port;
        private readonly object _logLock = new object();

        public Server(string root, int port)
        {
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            _port = port;
        }

        public void Run()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Start();
            Log("serving " + _root + " on http://127.0.0.1:" + _port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(Handle, context);
            }
        }

        private void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            int status = 200;
            try
            {
                string path = FindFile(request.Url.AbsolutePath);
                if (path == null)
                {
                    status = 404;
                }

                response.StatusCode = status;
                if (status != 200)
                {
                    response.ContentLength64 = 0;
                }
                else
                {
                    byte[] data = File.ReadAllBytes(path);
                    response.ContentType = path.EndsWith(".xml") ? "text/xml" : "application/octet-stream";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                Log("error: " + ex.Message);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
            Log(request.HttpMethod + " " + request.RawUrl + " HTTP/" + request.ProtocolVersion + " -> " + status);
        }

        // The file under the root that the URL path names, or null.
        private string FindFile(string urlPath)
        {
            string relative = Uri.UnescapeDataString(urlPath).TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(_root, relative));
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar))
            {
                return null;
            }
            if (!File.Exists(full))
            {
                return null;
            }
            return full;
        }

        private void Log(string line)
        {
            lock (_logLock)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
                Console.Out.Flush();
            }
        }
    }
}
