/*
 * Publishes an update feed with the UpdateServer tool under mono, serves it on a free loopback
 * port, and makes program installs whose settings and public key point at it. Publish runs the
 * "publish" command to its end, starts "serve" on the same root and port, and keeps that process
 * in _server. It then waits for the port to accept connections. Install copies the program and
 * rewrites its settings file for this feed's Port. Dispose kills the serving process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace AppUpdater.Tests
{
    /// <summary>
    /// A feed published and served on 127.0.0.1 by the update server stand-in (stubs/UpdateServer), and installs of the
    /// program pointed at it.
    /// </summary>
    public class Feed : IDisposable
    {
        /// <summary>
        /// The serving process started by Publish; it stays null only if Publish never got that
        /// far.
        /// </summary>
        private Process _server;

        public string Root { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Builds the path of a built file in the Debug net48 output folder of one of the
        /// repository's stubs projects.
        /// </summary>
        public static string Stub(string project, string file)
        {
            return Path.Combine(Product.RepoRoot, "stubs", project, "bin", "Debug", "net48", file);
        }

        public static string Payload
        {
            get { return Stub("Payload", "Payload.exe"); }
        }

        /// <summary>
        /// Gives the "--rule" value the publish command takes: the rule DLL path, the class name
        /// and the message, joined by colons.
        /// </summary>
        public static string Rule(string className, string message)
        {
            return Stub("Rule", "SampleRule.dll") + ":" + className + ":" + message;
        }

        /// <summary>Publishes build BUILD -> NEWBUILD with the payload as installer and launcher, then serves it.</summary>
        public static Feed Publish(string build, string newBuild, params string[] options)
        {
            // Each feed gets its own temp folder and a port FreePort found unused, so feeds from
            // different tests never share files or a listener.
            Feed feed = new Feed { Root = Path.Combine(Product.NewTempFolder(), "feed"), Port = FreePort() };
            List<string> args = new List<string>
            {
                "publish", "--out", feed.Root, "--port", feed.Port.ToString(), "--build", build, "--new-build", newBuild,
                "--os", "Windows  x64", "--langs", "en", "--installer", Payload, "--launcher", Payload, "--chunk-size", "4096"
            };
            // Extra options such as "--rule" or "--urgent" are appended after the fixed ones, so
            // every feed keeps the same OS, language, installer, launcher and chunk size.
            args.AddRange(options);
            // The publish run must finish before serving starts, because serve reads the files it
            // writes under Root.
            Mono(Stub("UpdateServer", "UpdateServer.exe"), args.ToArray()).WaitForExit();
            feed._server = Mono(Stub("UpdateServer", "UpdateServer.exe"), "serve", "--root", feed.Root, "--port", feed.Port.ToString());
            // Polls at most 100 times, 100 ms apart, so it waits up to about 10 seconds; the feed
            // is returned after that whether or not the port answered.
            for (int i = 0; i < 100 && !Listening(feed.Port); i++)
            {
                Thread.Sleep(100);
            }
            return feed;
        }

        /// <summary>A copy of the program whose settings point at this feed, with the feed's publickey.pub beside the exe.</summary>
        public string Install(params string[] settings)
        {
            string install = Product.NewInstall();
            string file = Path.Combine(install, "settings_appupdater.xml");
            // The copied settings name port 8642; only that host:port text is swapped for this
            // feed's Port.
            string text = File.ReadAllText(file).Replace("127.0.0.1:8642", "127.0.0.1:" + Port);
            // Settings come in name/value pairs, and a trailing name without a value is ignored;
            // for example ("log.level", "error") sets the value attribute of the key named
            // log.level to error.
            for (int i = 0; i + 1 < settings.Length; i += 2)
            {
                // "${1}" keeps the captured prefix and adds the new value; a plain "$1" would be
                // read as a different group number if the value began with a digit.
                text = Regex.Replace(text, "(<key name=\"" + Regex.Escape(settings[i]) + "\" value=\")[^\"]*", "${1}" + settings[i + 1]);
            }
            File.WriteAllText(file, text);
            // Path.GetDirectoryName(exe) + @"\keys\publickey.pub": one file name under Mono
            File.Copy(Path.Combine(Root, "publickey.pub"), install + "\\keys\\publickey.pub");
            return install;
        }

        public void Dispose()
        {
            // Dispose only kills a server that is still running, so it can be called after Publish
            // failed or after the server ended.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
            }
        }

        public static Process Mono(string exe, params string[] args)
        {
            // The exe path is quoted by hand and the remaining arguments go through Product.Quote,
            // so paths and values with spaces reach mono as single arguments.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + Product.Quote(args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(psi);
            // The empty handler plus BeginOutputReadLine keeps draining the redirected output, so
            // the child doesn't block once the pipe buffer is full.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port; reading LocalEndpoint after
            // Start gives that number, and Stop releases it for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A completed connect means something is listening; a refused connect throws
                    // SocketException, which is reported as false.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
