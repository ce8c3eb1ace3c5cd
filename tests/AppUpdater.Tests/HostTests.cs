/*
 * Tests pieces of the program's host code that run inside the test process, with no AppUpdater.exe
 * run. They cover the registry reader, the download utility's error callback, the zip download
 * over a chunked HTTP response, and the SMBIOS parser reading a raw table from a file. The zip
 * test first calls Product.InitializeInProcess, because the download runs through
 * ApplicationController.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using appupdatercommon.utilities;
using appupdatercore.utility;
using Xunit;

namespace AppUpdater.Tests
{
    public class HostTests
    {
        [Fact]
        public void RegistryReaderReadsValuesAndSubkeysOfAKey()
        {
            // The key is created under HKLM, and the finally block deletes its parent, so each run
            // starts without leftovers.
            const string key = @"SOFTWARE\AppUpdaterTests\Reader";
            using (Microsoft.Win32.RegistryKey written = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
            {
                written.SetValue("Path", "/opt/app");
                written.SetValue("Install", 1);
                written.CreateSubKey("first").Close();
                written.CreateSubKey("second").Close();
            }
            try
            {
                RegistryReader reader = RegistryReader.Open(Registry.Hive.LocalMachine, key);
                Assert.Equal("/opt/app", reader.Read("Path", default(string)));
                // default(int?) chooses the nullable-int overload, and the stored DWORD comes back
                // as 1.
                Assert.Equal(1, reader.Read("Install", default(int?)));
                // A missing value gives back the default passed in.
                Assert.Equal("other", reader.Read("Missing", "other"));
                // Subkey names are sorted before comparing, so the check does not depend on the
                // order the registry lists them in.
                Assert.Equal(new[] { "first", "second" }, reader.SubKeys.OrderBy(name => name).ToArray());
                // Opening a key that does not exist returns null and does not throw.
                Assert.Null(RegistryReader.Open(Registry.Hive.LocalMachine, key + @"\Missing"));
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\AppUpdaterTests");
            }
        }

        [Fact]
        public void DownloadUtilityHandsErrorsToTheCaller()
        {
            Exception error = null;
            // No one listens on the port FreePort released, so the request fails; DownloadText
            // returns null and passes the WebException to the callback.
            Assert.Null(new DownloadUtility().DownloadText("http://127.0.0.1:" + Feed.FreePort() + "/key.xml", e => error = e, true, 0, 0));
            Assert.IsType<WebException>(error);
        }

        [Fact]
        public void AZipSentWithoutItsLengthIsReadToTheEnd()
        {
            // DownloadZipfile works through the controller, which InitializeInProcess sets up once
            // per test process.
            Product.InitializeInProcess();
            string url = "http://127.0.0.1:" + Feed.FreePort() + "/";
            byte[] zip = Encoding.ASCII.GetBytes("PK\x05\x06 an empty archive");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The callback serves exactly one request, which is enough for the single download
            // below.
            listener.BeginGetContext(request =>
            {
                HttpListenerResponse response = listener.EndGetContext(request).Response;
                // With SendChunked the response has no Content-Length, so the downloader can only
                // get every byte by reading until the stream ends.
                response.SendChunked = true;
                response.OutputStream.Write(zip, 0, zip.Length);
                response.Close();
            }, null);
            try
            {
                Assert.Equal(zip, appupdatercore.controllers.ApplicationController.DownloadZipfile(url + "rule.zip"));
            }
            finally
            {
                // Closing in finally frees the prefix even if the assertion fails.
                listener.Close();
            }
        }

        [Fact]
        public void SmbiosParserReadsTheSystemStringsOfARawTable()
        {
            byte[] bios = { 0, 4, 0, 0, 0, 0 };
            byte[] system = { 1, 8, 1, 0, 1, 2, 3, 0 };
            byte[] strings = Encoding.ASCII.GetBytes("Dell Inc.\0OptiPlex 7010\01.0\0\0");
            string file = Path.Combine(Product.NewTempFolder(), "DMI");
            File.WriteAllBytes(file, bios.Concat(system).Concat(strings).ToArray());

            SMBIOSManager smbios = SMBIOSManager.LoadFromFile(file);
            Assert.Equal("Dell Inc.", smbios.T1_Manufacturer());
            Assert.Equal("OptiPlex 7010", smbios.T1_Product());
            Assert.Equal("1.0", smbios.T1_Version());
            // The file holds two structures, and the strings are read from the second.
            Assert.Equal(2, smbios.Structures.Count);

            // This file's string area ends without the double terminator of the first file, and
            // LoadFromFile must throw on it.
            File.WriteAllBytes(file, system.Concat(Encoding.ASCII.GetBytes("Dell")).ToArray());
            Assert.ThrowsAny<Exception>(() => SMBIOSManager.LoadFromFile(file));
        }
    }
}
