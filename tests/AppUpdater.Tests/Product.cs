using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using appupdatercommon.utilities;
using appupdatercore.controllers;
using appupdatercore.utility;

namespace AppUpdater.Tests
{
    /// <summary>
    /// The built program (bin/ at the repository root), copied to a fresh folder for each install a test makes.
    /// </summary>
    public static class Product
    {
        private static readonly object SyncRoot = new object();
        private static string _inProcessFolder;

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "AppUpdater.csproj")))
                {
                    // TrimEnd matters because Path.GetDirectoryName of a path ending in '/'
                    // returns that same folder, so the loop would never climb. If no ancestor
                    // holds AppUpdater.csproj, dir ends up null and Path.Combine throws.
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        public static string NewTempFolder()
        {
            // Each call gets its own folder, named by 32 hex digits, so tests never share an
            // install or a HOME.
            string dir = Path.Combine(Path.GetTempPath(), "appupdater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A copy of bin/, the files beside the exe included.</summary>
        public static string NewInstall()
        {
            // The copy goes into a "bin" subfolder, so its parent folder is unique to this install
            // too.
            string target = Path.Combine(NewTempFolder(), "bin");
            CopyFolder(Path.Combine(RepoRoot, "bin"), target);
            return target;
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                // No overwrite flag is needed, since target is always a freshly created folder.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Makes this test process the program's host: its settings and customer files from a copy of bin/.
        /// The program's singletons (settings, strings, logger) live once per process.
        /// </summary>
        public static void InitializeInProcess()
        {
            // The lock and null check make this run once per process, even when tests start in
            // parallel. Later calls reuse the first install.
            lock (SyncRoot)
            {
                if (_inProcessFolder != null)
                {
                    return;
                }
                _inProcessFolder = NewInstall();
                // This changes the working directory for the whole process. The relative file
                // names below, and the program's own file reads, resolve against this copy of
                // bin/.
                Environment.CurrentDirectory = _inProcessFolder;
                // a string that names {appName} beside a string that names it again
                string strings = File.ReadAllText("strings_appupdater.xml").Replace("<module cust=\"default\" var=\"default\" lang=\"en\">",
                    "<module cust=\"default\" var=\"default\" lang=\"en\"><string><substring name=\"test.title.app\">{literal.title} for {appName}</substring></string>");
                // The patched strings are written before ApplicationController.Initialize below,
                // which is the first call here into the program.
                File.WriteAllText("strings_appupdater.xml", strings);
                CommandLineManager manager = new CommandLineManager();
                CommandLineHelper.InitCommandLineManager(manager);
                ApplicationController.Initialize(new appupdater.Settings(), manager);
            }
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        /// <summary>
        /// A user's own folders for a run: HOME (the program's AppData downloads and logs), the payload's marker file
        /// and the Firehose stand-in's stream folder.
        /// </summary>
        public static Dictionary<string, string> NewUser()
        {
            string home = NewTempFolder();
            return new Dictionary<string, string>
            {
                { "HOME", home },
                { "PAYLOAD_MARKER", Path.Combine(home, "marker.txt") },
                { "FIREHOSE_STANDIN_DIR", Path.Combine(home, "firehose") }
            };
        }

        public static string Marker(Dictionary<string, string> user)
        {
            // Returns null when no marker file exists, and "" when the file exists but is empty.
            return File.Exists(user["PAYLOAD_MARKER"]) ? File.ReadAllText(user["PAYLOAD_MARKER"]).Trim() : null;
        }

        /// <summary>Starts the program as a user does: mono AppUpdater.exe ARGS from its folder.</summary>
        public static Process Start(string install, IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "AppUpdater.exe " + Quote(args))
            {
                WorkingDirectory = install,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Removing XDG_CONFIG_HOME stops an inherited value from overriding the folders
            // derived from the HOME a test passes in.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment)
                {
                    psi.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            return Process.Start(psi);
        }

        /// <summary>Runs the program to its end; the exit code as the program gave it (-13, not 243).</summary>
        public static Result Run(string install, IDictionary<string, string> environment, params string[] args)
        {
            using (Process process = Start(install, environment, args))
            {
                // Both streams are drained, so the child never blocks writing to a full pipe.
                process.OutputDataReceived += (sender, e) => { };
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // After 120000 ms (two minutes) the process is killed and the run fails.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("AppUpdater.exe " + Quote(args) + " did not end");
                }
                // The untimed WaitForExit also waits until the redirected streams have been read
                // to their end.
                process.WaitForExit();
                // On Unix the exit code arrives as a byte from 0 to 255. The sbyte cast restores
                // the sign, so 243 becomes -13.
                return new Result { ExitCode = (sbyte)process.ExitCode };
            }
        }

        public static string Quote(string[] args)
        {
            List<string> quoted = new List<string>();
            foreach (string arg in args)
            {
                // An argument containing a space, ';' or '"', or an empty one, is wrapped in
                // quotes with inner quotes escaped. For example, a b becomes "a b" and "" stays
                // "".
                quoted.Add(arg.IndexOfAny(" ;\"".ToCharArray()) >= 0 || arg == "" ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg);
            }
            return string.Join(" ", quoted);
        }
    }
}
