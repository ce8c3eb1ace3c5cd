/*
 * Checks the customer-file loaders and the managers built on them. Settings and strings files are
 * written into temp folders to test which module wins. Language lookup and registry-based path
 * discovery are tested by briefly changing shared state and putting it back afterwards. The token
 * test depends on the shipped strings and overrides files.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using appupdatercore.utility;
using Xunit;

namespace AppUpdater.Tests
{
    public class CustomerFileTests
    {
        public CustomerFileTests()
        {
            // Runs before each test because xUnit builds a new instance per test.
            Product.InitializeInProcess();
        }

        [Fact]
        public void SettingsOfTheCustomerAndVariantOverrideTheDefaults()
        {
            string file = Path.Combine(Product.NewTempFolder(), "settings_test.xml");
            // The modules are deliberately out of precedence order: variant first, then the
            // defaults, then the customer. A correct result therefore cannot come from file order
            // alone.
            File.WriteAllText(file,
                "<settings>" +
                "<module cust=\"acme\" var=\"v1\"><key name=\"c\" value=\"variant\" /></module>" +
                "<module cust=\"default\" var=\"default\"><key name=\"a\" value=\"default\" /><key name=\"b\" value=\"default\" /><key name=\"c\" value=\"default\" /></module>" +
                "<module cust=\"acme\" var=\"default\"><key name=\"b\" value=\"customer\" /><key name=\"c\" value=\"customer\" /></module>" +
                "</settings>");

            Dictionary<string, string> keys = new Dictionary<string, string>();
            // Precedence is default, then customer, then variant. "a" exists only in the defaults,
            // "b" is last set by the customer, and "c" is last set by the variant.
            CustomerFileSupport.LoadSettings(file, "acme", "v1", keys);
            Assert.Equal("default", keys["a"]);
            Assert.Equal("customer", keys["b"]);
            Assert.Equal("variant", keys["c"]);

            keys.Clear();
            // No module matches customer "other", so only the defaults apply, even though variant
            // "v1" exists for another customer.
            CustomerFileSupport.LoadSettings(file, "other", "v1", keys);
            Assert.Equal("default", keys["c"]);
        }

        [Fact]
        public void StringsOfTheLanguageOverrideEnglishAtEachLevel()
        {
            string file = Path.Combine(Product.NewTempFolder(), "strings_test.xml");
            string[] levels = { "default default en", "default default de", "acme default en", "acme default de", "acme v1 en", "acme v1 de" };
            string xml = "<strings>";
            // Modules are written from the most specific level down to the least, so file order
            // works against precedence. Level i defines keys k0 through ki, each holding that
            // level's own label. For example, "acme default en" (i = 2) defines k0, k1 and k2.
            for (int i = levels.Length - 1; i >= 0; i--)
            {
                string[] parts = levels[i].Split(' ');
                xml += "<module cust=\"" + parts[0] + "\" var=\"" + parts[1] + "\" lang=\"" + parts[2] + "\">";
                for (int key = 0; key <= i; key++)
                {
                    xml += "<string><substring name=\"k" + key + "\">" + levels[i] + "</substring></string>";
                }
                xml += "</module>";
            }
            File.WriteAllText(file, xml + "</strings>");

            Dictionary<string, string> strings = new Dictionary<string, string>();
            // The top level, "acme v1 de", defines all six keys, so every key must hold its label.
            CustomerFileSupport.LoadStrings(file, "acme", "v1", "de", strings);
            for (int key = 0; key < levels.Length; key++)
            {
                Assert.Equal(levels[levels.Length - 1], strings["k" + key]);
            }

            strings.Clear();
            // Only "default default en" and "acme default en" match here. The latter defines k0 to
            // k2 and overrides the former's k0. k3 is defined only at a "de" level or a "v1"
            // level, so it stays absent.
            CustomerFileSupport.LoadStrings(file, "acme", "default", "en", strings);
            Assert.Equal("acme default en", strings["k0"]);
            Assert.Equal("acme default en", strings["k2"]);
            Assert.False(strings.ContainsKey("k3"));
        }

        [Fact]
        public void TokensAreReplacedFromTheShippedFiles()
        {
            // application.name is "MelvaTo"; the build id of the overrides file is 1.0.100.00
            Assert.Equal("MelvaTo is up to date.", StringsManager.Instance.Value("no.update.found"));
            Assert.Equal("unknown.key", StringsManager.Instance.Value("unknown.key"));
            // BDID is taken from the overrides file's build id, and "{bdid}" is replaced by it.
            Assert.Equal("100", StringsManager.Instance.BDID);
            Assert.Equal("http://host/100/feed", SettingsManager.Instance.TokenReplace("http://host/{bdid}/feed"));
            // The literal text "null" becomes an empty string.
            Assert.Equal("", SettingsManager.Instance.TokenReplace("null"));
            Assert.Equal("MelvaTo Updater for MelvaTo", StringsManager.Instance.Value("test.title.app"));
        }

        [Fact]
        public void TheOptimalLanguageIsLookedUpForTheUserInterfaceCulture()
        {
            // langid.txt in the working directory is shared by other tests. It is read first so
            // the finally block can restore it.
            string original = File.ReadAllText("langid.txt");
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The mapping holds a trailing "#" comment, a blank line and a line with no "=".
                // The entry for the German UI culture must still be found past them.
                File.WriteAllText("langid.txt", "0x0409 = en # English\n\nno mapping\n0x0407 = de\n");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("de", CustomerFileSupport.GetLanguage("optimal", true));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
                File.WriteAllText("langid.txt", original);
            }
        }

        [Fact]
        public void OutsideItsRelativeLayoutTheApplicationIsFoundThroughTheRegistry()
        {
            // Moving this overrides file breaks the relative layout, so the path has to come from
            // the registry values written below.
            const string relativeOverrides = @"..\..\bin\appupdater.ovr";
            const string key = @"SOFTWARE\PelviMex\MelvaTo";
            // Writing under LocalMachine needs write access to that hive, so this test depends on
            // the rights it runs with.
            using (Microsoft.Win32.RegistryKey written = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
            {
                written.SetValue("ProgRoot", "/opt/melvato/");
                written.SetValue("ProgExe", "melvato.exe");
            }
            File.Move(relativeOverrides, "moved.ovr");
            try
            {
                Assert.Equal("/opt/melvato/", CustomerFileSupport.GetApplicationPath());
                // The icon path is the registry's program root joined with its executable name.
                Assert.Equal("/opt/melvato/melvato.exe", InstallInfoRegistryKeyFinder.GetIconExtractionPath("1.0.100.00"));
            }
            finally
            {
                // Put back even when an assert fails, so the layout and registry are as before for
                // the other tests.
                File.Move("moved.ovr", relativeOverrides);
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
