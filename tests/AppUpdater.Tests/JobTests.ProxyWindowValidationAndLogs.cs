/*
 * Covers how jobs reach the feed through a proxy, a modal window's tie to its parent,
 * infrastructure validation and log levels, all against the shared MainFeed in _main. Proxy tests
 * rename the feed host in the settings so requests can be sent through a TestProxy, and they check
 * what the proxy recorded. The proxy's credentials are given either in plain form or as a password
 * encrypted with a key file written for the run. Validation runs a csharp script that sets the
 * controller up as the program would, and it checks both the exit code and the XML report on
 * stdout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace AppUpdater.Tests
{
    public partial class JobTests
    {
        /// <summary>
        /// An install whose settings name the feed's host as feed.test: requests to a loopback address never go through a
        /// proxy, so only a name the test proxy resolves to 127.0.0.1 takes them there.
        /// </summary>
        private string InstallBehindProxy(params string[] settings)
        {
            // The install already points at the main feed's port; only the host name is changed
            // below.
            string install = _main.Feed.Install(settings);
            string file = Path.Combine(install, "settings_appupdater.xml");
            File.WriteAllText(file, File.ReadAllText(file).Replace("127.0.0.1", TestProxy.FeedHost));
            return install;
        }

        [Fact]
        public void DownloadsGoThroughTheGivenProxyAndItsCredentials()
        {
            string install = InstallBehindProxy();
            // The absolute URL a proxy sees for the master record; finding it in proxy.Requests
            // proves the download went through the proxy.
            string master = "http://" + TestProxy.FeedHost + ":" + _main.Feed.Port + "/MasterUpdateRecord.xml";
            using (TestProxy proxy = new TestProxy(null))
            {
                // Through an open proxy the check ends with 3, the same code a direct check of
                // this build gives.
                Assert.Equal(3, Product.Run(install, Product.NewUser(), "-c", Build, "-dmic", "-proxy", "Server=127.0.0.1;Port=" + proxy.Port).ExitCode);
                Assert.Contains(master, proxy.Requests);
            }

            using (TestProxy proxy = new TestProxy("melvato:s3cret"))
            {
                // This proxy wants credentials, so a run with none ends with -46, and nothing
                // reaches the proxy's request list.
                Assert.Equal(-46, Product.Run(install, Product.NewUser(), "-c", Build, "-dmic", "-proxy", "Server=127.0.0.1;Port=" + proxy.Port).ExitCode);
                Assert.Empty(proxy.Requests);

                // the application's key file (FileBackedKeyProvider) for the build's hint, and the password encrypted with it
                string keyFile = "/usr/share/MelvaTo/100/cache/akp/melvato_ekfd.bin";
                byte[] key = WriteKeyFile(keyFile);
                try
                {
                    // The same proxy option, now with a user name and the password encrypted with
                    // the key read from the key file.
                    string proxySettings = "Server=127.0.0.1;Port=" + proxy.Port + ";Username=melvato;EncryptedPassword=" + Encrypt("s3cret", key);
                    Assert.Equal(3, Product.Run(install, Product.NewUser(), "-c", Build, "-dmic", "-proxy", proxySettings).ExitCode);
                    Assert.Contains(master, proxy.Requests);
                }
                finally
                {
                    // The key file sits outside the temp folders, so it is removed in finally so
                    // that later tests don't find it.
                    File.Delete(keyFile);
                }
            }
        }

        [Fact]
        public void WithoutTheOptionTheApplicationsConsoleToolGivesTheProxy()
        {
            // The console tool is a script in the repository's stubs, set through the
            // application.cui.path setting.
            string install = InstallBehindProxy("application.cui.path", Path.Combine(Product.RepoRoot, "stubs", "ProxyTool", "melvato-cui"));
            using (TestProxy proxy = new TestProxy(null))
            {
                Dictionary<string, string> user = Product.NewUser();
                // The environment variable points the tool at a per-user settings file, so each
                // run reads only the proxy written here.
                user["MELVATO_CUI_SETTINGS"] = Path.Combine(user["HOME"], "cui.txt");
                File.WriteAllText(user["MELVATO_CUI_SETTINGS"], "app.proxy.type=manual\napp.proxy.type.manual=Server=127.0.0.1;Port=" + proxy.Port + "\n");
                Assert.Equal(3, Product.Run(install, user, "-c", Build, "-dmic").ExitCode);
                // Any recorded request shows the run used the proxy the tool reported.
                Assert.NotEmpty(proxy.Requests);
            }
        }

        /// <summary>
        /// Builds a 256-byte key file from Random(7), so its content is the same on every run. Byte
        /// 0 is set to 100, and bytes 1 to 20 receive the SHA-1 of bytes 21 to 255 (21 + 235 =
        /// 256). The 32 bytes from offset 100 are returned as the AES key.
        /// </summary>
        private static byte[] WriteKeyFile(string path)
        {
            byte[] data = new byte[256];
            new Random(7).NextBytes(data);
            data[0] = 100;
            Array.Copy(SHA1.Create().ComputeHash(data, 21, 235), 0, data, 1, 20);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            byte[] key = new byte[32];
            Array.Copy(data, 100, key, 0, 32);
            return key;
        }

        /// <summary>
        /// Encrypts with the default Aes settings (CBC, PKCS7) and a fresh random IV placed before
        /// the ciphertext. "s3cret" is 6 UTF-8 bytes, which pad to one 16-byte block; with the
        /// 16-byte IV that makes 32 bytes, or 44 base64 characters. The IV is random, so each call
        /// returns a different string.
        /// </summary>
        private static string Encrypt(string text, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return Convert.ToBase64String(data);
            }
        }

        [Fact]
        public void AModalWindowEndsWithItsParent()
        {
            string install = _main.Feed.Install();
            // A process that lives for two minutes stands as the parent; its id goes to -parentid.
            Process parent = Process.Start("sleep", "120");
            Dictionary<string, string> user = Product.NewUser();
            using (Process modal = Product.Start(install, user, "-r", Build, "-s", "-prompts", "Finished", "-parentid", parent.Id.ToString(), "-dmic"))
            {
                // Waits up to 60 seconds (600 × 100 ms) for the payload's marker, so the parent is
                // killed only once the run has reached the installer.
                for (int i = 0; i < 600 && Product.Marker(user) == null; i++)
                {
                    Thread.Sleep(100);
                }

                parent.Kill();
                Assert.True(modal.WaitForExit(30000));
                // The exit code is cast to sbyte, so it is compared as the program gave it.
                Assert.Equal(6, (sbyte)modal.ExitCode);
            }
        }

        [Fact]
        public void ValidateInfrastructureReportsTheFeedAndAMissingChunk()
        {
            // A separate feed is used because this test deletes a chunk, which must not reach the
            // shared main feed.
            using (Feed feed = Feed.Publish(Build, "1.0.200.00", "--rule", Feed.Rule("PassFailRule", "pass=true;code=0")))
            {
                string install = feed.Install();
                Product.Result result = Validate(install);
                Assert.Equal(5, result.ExitCode);
                Assert.Contains("<infrastructure result=\"PASS\">", result.Output);
                Assert.Contains("<rule url=\"http://127.0.0.1:" + feed.Port + "/rules/rule1.zip\" className=\"PassFailRule\" dllName=\"SampleRule.dll\" />", result.Output);

                // Deleting one chunk of the split installer makes validation fail with the chunk
                // error while the rest of the feed stays intact.
                File.Delete(Path.Combine(feed.Root, "apps", Build, "chunks", "setup.exe.001"));
                result = Validate(install);
                Assert.Equal(-47, result.ExitCode);
                Assert.Contains("<infrastructure result=\"FAIL\">", result.Output);
                Assert.Contains("<error message=\"Failed to download chunks\" />", result.Output);
            }
        }

        /// <summary>The README's example: ApplicationController.ValidateInfrastructure called from a csharp script.</summary>
        private static Product.Result Validate(string install)
        {
            // The script sets up the command line manager and the controller in the same order
            // InitializeInProcess uses, then validates through a MainForm.
            string script = "var m = new appupdatercommon.utilities.CommandLineManager(); appupdatercore.utility.CommandLineHelper.InitCommandLineManager(m); " +
                "appupdatercore.controllers.ApplicationController.Initialize(new appupdater.Settings(), m); " +
                "appupdatercore.controllers.ApplicationController.Instance.ValidateInfrastructure(new appupdater.MainForm());";
            ProcessStartInfo psi = new ProcessStartInfo("csharp", "-r:AppUpdater.exe -r:System.Windows.Forms.dll -e '" + script + "'")
            {
                WorkingDirectory = install,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // A fresh HOME keeps this run's downloads and logs apart from other runs.
            psi.EnvironmentVariables["HOME"] = Product.NewTempFolder();
            using (Process process = Process.Start(psi))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Product.Result { ExitCode = (sbyte)process.ExitCode, Output = output };
            }
        }

        [Fact]
        public void EachRunLogsAtItsLevel()
        {
            Dictionary<string, string> user = Product.NewUser();
            // The log level is lowered to error through the install's settings.
            string install = _main.Feed.Install("log.level", "error");
            Assert.Equal(3, Product.Run(install, user, "-c", Build, "-dmic").ExitCode);
            // The log is found by pattern under the user's HOME; the first match is read.
            string log = File.ReadAllText(Directory.GetFiles(user["HOME"], "*appupdater.*.log")[0]);
            // The exit line is written at ERROR level, and no INFO line passes the error level.
            Assert.Contains(" - ERROR -- ExitApplication code(3)", log);
            Assert.DoesNotContain(" - INFO -- ", log);
        }
    }
}
