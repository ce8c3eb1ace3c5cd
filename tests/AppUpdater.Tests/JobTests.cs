/*
 * Runs the built program against update feeds and checks what each job leaves behind: exit codes,
 * the payload's marker, logs, tracking records, registry values, certificates and downloaded
 * files. MainFeed is a collection fixture. xUnit creates it once for every test in the "jobs"
 * collection: it publishes and serves the main feed and runs the launcher callback. The JobTests
 * constructor removes the registered applications before each test. Each test then makes its own
 * install and user folders, and publishes extra feeds when it needs other documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace AppUpdater.Tests
{
    /// <summary>
    /// The feed most jobs run against: 1.0.100.00 -> 1.0.200.00, two passing rules (API 1 and 2), an English billboard.
    /// A clean machine is made to trust the stand-in as the README says: the program installs its certificate group.
    /// </summary>
    public class MainFeed : IDisposable
    {
        /// <summary>
        /// The build every main-feed job reports as installed; published with an update to
        /// 1.0.200.00.
        /// </summary>
        public const string Build = "1.0.100.00";

        public MainFeed()
        {
            string board = Path.Combine(Product.NewTempFolder(), "board.html");
            File.WriteAllText(board, "<html><body><h1>New in 2.0</h1></body></html>");
            Feed = Feed.Publish(Build, "1.0.200.00",
                "--rule", Feed.Rule("PassFailRule", "pass=true;code=0"),
                "--rule", Feed.Rule("ApiTwoRule", "pass=true;code=0"),
                "--billboard", "en:" + board);
            // The launcher callback runs once before any test; it installs the certificate group
            // from the feed, and its exit code is not checked.
            Product.Run(Feed.Install(), Product.NewUser(), "-auluac", Launcher, "-ci", "PelviMex", "-dmic");
        }

        public Feed Feed { get; private set; }

        /// <summary>
        /// The launcher copy inside the feed root, used as the signed launcher for -auluac.
        /// </summary>
        public string Launcher
        {
            get { return Path.Combine(Feed.Root, "launcher", "Payload.exe"); }
        }

        public void Dispose()
        {
            Feed.Dispose();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection share the fixture and do not run in parallel with each other,
    /// which matters here because they share the registry and the certificate store.
    /// </summary>
    [CollectionDefinition("jobs")]
    public class JobCollection : ICollectionFixture<MainFeed>
    {
    }

    [Collection("jobs")]
    public partial class JobTests
    {
        private const string Build = MainFeed.Build;
        private readonly MainFeed _main;

        /// <summary>
        /// xUnit runs the constructor before each test, so no registration made by an earlier test
        /// is left behind.
        /// </summary>
        public JobTests(MainFeed main)
        {
            _main = main;
            InstalledApplication("--remove");
        }

        /// <summary>The installed-application stand-in (stubs/InstalledApp/register.sh).</summary>
        private static void InstalledApplication(params string[] args)
        {
            // The script path is quoted and the arguments go through Product.Quote; waiting for
            // exit makes the registry change complete before the test goes on.
            Process register = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Product.RepoRoot, "stubs", "InstalledApp", "register.sh") + "\" " + Product.Quote(args))
            {
                UseShellExecute = false
            });
            register.WaitForExit();
        }

        private static string[] FilesOf(Dictionary<string, string> user, string pattern)
        {
            // AllDirectories, because the program writes its files in folders nested under HOME.
            return Directory.GetFiles(user["HOME"], pattern, SearchOption.AllDirectories);
        }

        private static string Log(Dictionary<string, string> user)
        {
            // All log files of a user are joined, so a search finds a line whatever file it is in.
            return string.Join("\n", FilesOf(user, "*appupdater.*.log").Select(File.ReadAllText));
        }

        [Fact]
        public void TheStartReadsOptionsAndTheLegacyFormAndEndsWithTheirCodes()
        {
            string install = _main.Feed.Install();
            // A null environment keeps the test process's own variables. An unknown option ends
            // with -13, and -c together with -d ends with -14.
            Assert.Equal(-13, Product.Run(install, null, "-zzz").ExitCode);
            Assert.Equal(-14, Product.Run(install, null, "-c", "A", "-d", "B").ExitCode);
            // The legacy semicolon form of a check gives the same 3 as "-c" with the build.
            Assert.Equal(3, Product.Run(install, Product.NewUser(), "c;" + Build + ";;;").ExitCode);
        }

        [Fact]
        public void CheckForUpdatesAnswersFoundNoneOrUrgentThroughAHint()
        {
            string install = _main.Feed.Install();
            Assert.Equal(3, Product.Run(install, Product.NewUser(), "-c", Build, "-dmic").ExitCode);
            // Another build gives 2, not 3, against the same feed.
            Assert.Equal(2, Product.Run(install, Product.NewUser(), "-c", "1.0.999.00", "-dmic").ExitCode);

            // the older key document, an urgent record, and a hint resolved through the registry's ProdVersion
            using (Feed urgent = Feed.Publish("6.0.300.00", "6.0.400.00", "--urgent", "--legacy-key"))
            {
                InstalledApplication("6.0.300.00", "MelvaTo", "6.0.300.00");
                // With only the hint "300" given, the urgent feed's check ends with 4.
                Assert.Equal(4, Product.Run(urgent.Install(), Product.NewUser(), "-h", "300", "-dmic").ExitCode);
            }
        }

        [Fact]
        public void DownloadAndInstallRunsTheInstallerWithItsArgumentsAndReportsIt()
        {
            Dictionary<string, string> user = Product.NewUser();
            Product.Result result = Product.Run(_main.Feed.Install(), user, "-r", Build, "-auto", "-silent", "-dmic", "-notasks", "-noautolaunch", "-billboard");

            Assert.Equal(5, result.ExitCode);
            // The marker holds the installer's arguments: -notasks, -noautolaunch and -silent
            // become "/noschdtasks /NA /noui", in that order.
            Assert.Equal("/noschdtasks /NA /noui", Product.Marker(user));
            // The downloaded setup.exe is gone after the run; the path mixes separators the same
            // way the program builds it under Mono.
            Assert.False(File.Exists(user["HOME"] + "/.config\\MelvaTo\\Update\\Binaries\\setup.exe"));
            // The log shows the second rule ran, and with -billboard the English billboard was
            // downloaded.
            Assert.Contains("RULE(SampleRule.ApiTwoRule)", Log(user));
            Assert.NotEmpty(FilesOf(user, "*board.html"));

            // Tracking: one UpdateDownload and one UpdateStart record of this run in the Firehose stream
            string[] records = File.ReadAllLines(Path.Combine(user["FIREHOSE_STANDIN_DIR"], "bart-tracking-customer"));
            // Exactly two records, so the stream file holds nothing from other runs.
            Assert.Equal(2, records.Length);
            Assert.StartsWith("{\"bundle_install_event\":\"UpdateDownload\",\"update_launch_context\":\"Primary\",\"system_id\":\"", records[0]);
            Assert.StartsWith("{\"bundle_install_event\":\"UpdateStart\",", records[1]);
            // Both records carry the old and the new builds in the form 100.0 -> 200.0.
            Assert.All(records, record => Assert.Contains("\"bdid_old\":\"100.0\",\"bdid_new\":\"200.0\"", record));

            // BART: the run-once entry that repairs a crashed install after a reboot, silent for -silent
            using (Microsoft.Win32.RegistryKey runOnce = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                Assert.Equal("\"C:\\Program Files\\PelviMex\\MelvaTo\\bart.exe\" /silent", runOnce.GetValue("MelvaToBART"));
            }
        }

        [Fact]
        public void AFailedInstallAsksToBeRunAgain()
        {
            Dictionary<string, string> user = Product.NewUser();
            // The payload exits with 1603, so the install fails; -40 is the run-again code, and
            // "/noui" in the marker shows the installer did run.
            user["PAYLOAD_EXIT_CODE"] = "1603";
            Assert.Equal(-40, Product.Run(_main.Feed.Install(), user, "-r", Build, "-auto", "-silent", "-dmic", "-check-run-again").ExitCode);
            Assert.Equal("/noui", Product.Marker(user));
        }

        [Fact]
        public void WithoutAnOptionTheRegistrysApplicationsThatHaveAnUpdateAreUpdated()
        {
            // two applications, each run against a feed for only one of them: whichever the registry lists first,
            // one run has the build without an update first
            InstalledApplication(Build, "MelvaTo");
            InstalledApplication("1.0.150.00", "MelvaTo Studio");
            Dictionary<string, string> user = Product.NewUser();
            // No build option is given, so the run goes through the registered applications; the
            // marker is empty because -service adds no installer arguments.
            Assert.Equal(5, Product.Run(_main.Feed.Install(), user, "-auto", "-service", "-dmic").ExitCode);
            Assert.Equal("", Product.Marker(user));
            using (Feed studio = Feed.Publish("1.0.150.00", "1.0.250.00"))
            {
                user = Product.NewUser();
                // Against the second application's own feed, the same kind of run installs it with
                // "/noui".
                Assert.Equal(5, Product.Run(studio.Install(), user, "-auto", "-silent", "-dmic").ExitCode);
                Assert.Equal("/noui", Product.Marker(user));
            }
        }

        [Fact]
        public void CrashSoUpdateInstallsWhenTheCheckFindsAnUpdateElseEndsWithItsCode()
        {
            InstalledApplication("1.0.999.00", "MelvaTo");
            Assert.Equal(2, Product.Run(_main.Feed.Install(), Product.NewUser(), "-x", "-auto", "-dmic").ExitCode);

            InstalledApplication("--remove");
            InstalledApplication(Build, "MelvaTo");
            Dictionary<string, string> user = Product.NewUser();
            // With the main feed's build registered, the check finds the update and -x installs
            // it.
            Assert.Equal(5, Product.Run(_main.Feed.Install(), user, "-x", "-auto", "-silent", "-dmic").ExitCode);
            Assert.Equal("/noui", Product.Marker(user));

            // an urgent update is installed too
            using (Feed urgent = Feed.Publish(Build, "1.0.200.00", "--urgent"))
            {
                user = Product.NewUser();
                Assert.Equal(5, Product.Run(urgent.Install(), user, "-x", "-auto", "-silent", "-dmic").ExitCode);
                Assert.Equal("/noui", Product.Marker(user));
            }
        }

        [Fact]
        public void TheLauncherCallbackInstallsTheCertificateGroupAndStartsOnlyASignedLauncher()
        {
            X509Certificate2 vendor = new X509Certificate2(Path.Combine(_main.Feed.Root, "certs", "vendor.cer"));
            X509Store store = new X509Store("PelviMex, Inc.", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // The vendor certificate is removed first, so finding it later proves this run
            // installed it.
            store.Remove(vendor);
            store.Close();

            string install = _main.Feed.Install();
            Dictionary<string, string> user = Product.NewUser();
            Assert.Equal(-40, Product.Run(install, user, "-auluac", _main.Launcher, "-ci", "PelviMex", "-plugin", "-parentid", "4242",
                "-notasks", "-noautolaunch", "-dontregisterrunonce", "-prompts", "Select", "-dmic").ExitCode);
            // Each option has its own installer argument: -plugin with -parentid gives
            // "/browserplugin /browserpid 4242", and "-prompts Select" gives "/noprompts".
            Assert.Equal("/browserplugin /browserpid 4242 /noschdtasks /NA /dontregisterrunonce /noprompts", Product.Marker(user));
            store.Open(OpenFlags.ReadOnly);
            Assert.Contains(vendor, store.Certificates.Cast<X509Certificate2>());
            store.Close();

            string changed = Path.Combine(Product.NewTempFolder(), "Payload.exe");
            byte[] bytes = File.ReadAllBytes(_main.Launcher);
            // Flipping one byte breaks the signature, and the changed file is written outside the
            // feed.
            bytes[0x300] ^= 0xFF;
            File.WriteAllBytes(changed, bytes);
            user = Product.NewUser();
            Assert.Equal(-40, Product.Run(install, user, "-auluac", changed, "-dmic").ExitCode);
            // No marker means the changed launcher was never started.
            Assert.Null(Product.Marker(user));
        }

        [Fact]
        public void TheDebugUIShowsAStateAndNeedsAnInstalledApplication()
        {
            string install = _main.Feed.Install();
            // With no application registered, the debug UI ends at once with -36.
            Assert.Equal(-36, Product.Run(install, Product.NewUser(), "-debugui", "RulesFailed", "-dmic").ExitCode);

            InstalledApplication(Build, "MelvaTo");
            using (Process window = Product.Start(install, Product.NewUser(), "-debugui", "RulesFailed", "-dmic"))
            {
                // After four seconds the window must still be open; it is killed, since it does
                // not end by itself.
                Thread.Sleep(4000);
                Assert.False(window.HasExited);
                window.Kill();
            }
        }

        [Fact]
        public void APluginInstallWhoseSmbiosReadThrowsEndsTheRun()
        {
            // WMI is absent under Mono: the install worker throws, and the run exits as UpdateAction(Exit) gives (6)
            Dictionary<string, string> user = Product.NewUser();
            // 6 is the exit code the run takes from UpdateAction(Exit).
            Assert.Equal(6, Product.Run(_main.Feed.Install(), user, "-r", Build, "-auto", "-silent", "-plugin", "-dmic").ExitCode);
            Assert.Contains("InstallUpdatesApplicationWorker) exception: System.NotImplementedException", Log(user));
        }

        [Fact]
        public void AFailingRuleEndsTheCheckAndTheAutomatedInstallWithItsCode()
        {
            // The second rule fails with code 77, which both the check and the automated install
            // must end with.
            using (Feed failing = Feed.Publish(Build, "1.0.200.00", "--rule", Feed.Rule("PassFailRule", "pass=true;code=0"), "--rule", Feed.Rule("ApiTwoRule", "pass=false;code=77")))
            {
                string install = failing.Install();
                Assert.Equal(77, Product.Run(install, Product.NewUser(), "-c", Build, "-dmic").ExitCode);
                Dictionary<string, string> user = Product.NewUser();
                Assert.Equal(77, Product.Run(install, user, "-r", Build, "-auto", "-silent", "-dmic").ExitCode);
                // No marker: the failing rule stops the run before the installer.
                Assert.Null(Product.Marker(user));
            }
        }

        [Fact]
        public void UnsignedRulesAndPatchesAreRefusedWhenTheSettingsRequireTheCheck()
        {
            using (Feed unsigned = Feed.Publish(Build, "1.0.200.00", "--unsigned", "--rule", Feed.Rule("PassFailRule", "pass=true;code=0")))
            {
                // With an unsigned rule the check ends with -33.
                Assert.Equal(-33, Product.Run(unsigned.Install(), Product.NewUser(), "-c", Build, "-dmic").ExitCode);
            }
            using (Feed unsigned = Feed.Publish(Build, "1.0.200.00", "--unsigned"))
            {
                Dictionary<string, string> user = Product.NewUser();
                // An unsigned patch is refused with -47, and the installer never runs.
                Assert.Equal(-47, Product.Run(unsigned.Install(), user, "-r", Build, "-auto", "-silent", "-dmic").ExitCode);
                Assert.Null(Product.Marker(user));
                user = Product.NewUser();
                // With require.patch.certificate.check set to false, the same unsigned feed
                // installs.
                Assert.Equal(5, Product.Run(unsigned.Install("require.patch.certificate.check", "false"), user, "-r", Build, "-auto", "-silent", "-dmic").ExitCode);
                Assert.Equal("/noui", Product.Marker(user));
            }
        }

        [Fact]
        public void DocumentsChangedAfterSigningAreRefusedWithTheirCodes()
        {
            string board = Path.Combine(Product.NewTempFolder(), "board.html");
            File.WriteAllText(board, "<html><body>Billboard</body></html>");
            using (Feed feed = Feed.Publish(Build, "1.0.200.00", "--rule", Feed.Rule("PassFailRule", "pass=true;code=0"), "--billboard", "en:" + board))
            {
                string install = feed.Install();
                // Each changed document gives its own code: the master record -6, the application
                // record -7, the rule master -16.
                Assert.Equal(-6, Changed(feed, "MasterUpdateRecord.xml", () => Product.Run(install, Product.NewUser(), "-c", Build, "-dmic").ExitCode));
                Assert.Equal(-7, Changed(feed, "apps/" + Build + "/Application_Update.xml", () => Product.Run(install, Product.NewUser(), "-c", Build, "-dmic").ExitCode));
                Assert.Equal(-16, Changed(feed, "rules/Rule_Master.xml", () => Product.Run(install, Product.NewUser(), "-c", Build, "-dmic").ExitCode));

                // a billboard master that fails its signature is skipped; the update goes on
                Dictionary<string, string> user = Product.NewUser();
                Assert.Equal(5, Changed(feed, "billboards/Billboard_Master.xml", () => Product.Run(install, user, "-r", Build, "-auto", "-silent", "-dmic", "-billboard").ExitCode));
                // The billboard master failed its check, so no English billboard was downloaded
                // even with -billboard.
                Assert.Empty(FilesOf(user, "*board_en*"));
            }
        }

        /// <summary>Runs the job with one character added to the served document, then puts it back.</summary>
        private static int Changed(Feed feed, string document, Func<int> job)
        {
            string path = Path.Combine(feed.Root, document);
            string text = File.ReadAllText(path);
            // A space goes before the last '<', usually the root's closing tag, so the XML still
            // parses but its bytes no longer match what was signed. For example "...</x>" becomes
            // "... </x>". A document with no '<' would make Insert throw.
            File.WriteAllText(path, text.Insert(text.LastIndexOf('<'), " "));
            try
            {
                return job();
            }
            finally
            {
                // The original text is restored in finally, so a failing job leaves the feed as it
                // was.
                File.WriteAllText(path, text);
            }
        }
    }
}
