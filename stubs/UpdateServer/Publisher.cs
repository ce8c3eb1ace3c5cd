// Stand-in for the vendor's update server: the publishing side. Writes every document of the README's "Feed formats",
// signed as that section says, with the installer's chunks and the rule and billboard zips, into one folder
// laid out as the URLs in the documents name it (served by Server from http://127.0.0.1:PORT/).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;

namespace UpdateServer
{
    public class Publisher
    {
        public string OutDir;
        public string Build;
        public string NewBuild;
        public string Os;
        public string Languages;
        public string Installer;
        public string PatchName;
        public string Launcher;
        public int ChunkSize;
        public int Port;
        public bool Urgent;
        public bool LegacyKey;
        public bool Unsigned;
        public List<string> Rules;
        public List<string> Billboards;

        private Keys _keys;
        private string _baseUrl;

        public void Publish()
        {
            _keys = Keys.Load();
            _baseUrl = "http://127.0.0.1:" + Port + "/";
            Directory.CreateDirectory(OutDir);

            // The vendor certificate and C's public key (publickey.pub goes beside the product's exe).
            Write("certs/vendor.cer", File.ReadAllBytes(_keys.VendorCerPath));
            Write("publickey.pub", Keys.Pem(Keys.SubjectPublicKeyInfo((System.Security.Cryptography.RSA)_keys.VendorCertificate.PublicKey.Key)));

            Write("keys/protected_key.xml", LegacyKey ? LegacyKeyDocument() : AuthDefDocument());
            Write("MasterUpdateRecord.xml", MasterRecord());

            string rulesUrl = Rules.Count > 0 ? _baseUrl + "rules/Rule_Master.xml" : "";
            if (Rules.Count > 0)
            {
                Write("rules/Rule_Master.xml", RuleMaster());
            }
            string billboardsUrl = Billboards.Count > 0 ? _baseUrl + "billboards/Billboard_Master.xml" : "";
            if (Billboards.Count > 0)
            {
                Write("billboards/Billboard_Master.xml", BillboardMaster());
            }
            Write("apps/" + Build + "/Application_Update.xml", ApplicationUpdate(rulesUrl, billboardsUrl));

            // The -auluac launcher is no document: a signed copy for whoever runs the product with -auluac.
            if (Launcher != null)
            {
                string signedLauncher = Path.Combine(TempFolder(), Path.GetFileName(Launcher));
                File.Copy(Launcher, signedLauncher, true);
                _keys.SignFile(signedLauncher);
                Write("launcher/" + Path.GetFileName(Launcher), File.ReadAllBytes(signedLauncher));
            }

            Directory.Delete(TempFolder(), true);
            Console.WriteLine("published " + Build + " -> " + NewBuild + " into " + Path.GetFullPath(OutDir));
            Console.WriteLine("C serial " + _keys.VendorCertificate.SerialNumber + ", key document " + (LegacyKey ? "legacy hash" : "auth_def"));
        }

        // <auth_def>: C signs the code_cert file hash, the cert_reqs and public_keys contents and the whole document.
        private string AuthDefDocument()
        {
            string serial = _keys.VendorCertificate.SerialNumber;
            string cerHash = Keys.Sign(_keys.VendorKey, File.ReadAllBytes(_keys.VendorCerPath));
            string codeCert = "<code_cert url=\"" + Esc(_baseUrl + "certs/vendor.cer") + "\" id=\"" + serial + "\" hash=\"" + cerHash + "\" />";
            string certReqs = "<cert_reqs id=\"" + serial + "\" hash=\"" + SignNodeContent(codeCert) + "\">" + codeCert + "</cert_reqs>";
            string key = "<key>" + Keys.Hex(Keys.SubjectPublicKeyInfo(_keys.DocumentKey)) + "</key>";
            string publicKeys = "<public_keys cert_id=\"" + serial + "\" hash=\"" + SignNodeContent(key) + "\">" + key + "</public_keys>";
            string doc = "<auth_def sig=\"false\">" + certReqs + publicKeys + "</auth_def>";
            return SignDocument(doc, "sig", _keys.VendorKey);
        }

        // The older <protected_key hash="..."> document, signed with C.
        private string LegacyKeyDocument()
        {
            string doc = "<protected_key hash=\"false\">" + Keys.Hex(Keys.SubjectPublicKeyInfo(_keys.DocumentKey)) + "</protected_key>";
            return SignDocument(doc, "hash", _keys.VendorKey);
        }

        private string MasterRecord()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<MasterUpdateRecord hash=\"false\"><RecordList><Record>");
            sb.Append(Element("BuildID", Build));
            sb.Append(Element("Url", _baseUrl + "apps/" + Build + "/Application_Update.xml"));
            if (Urgent)
            {
                sb.Append(Element("Urgency", "1"));
            }
            sb.Append("</Record></RecordList></MasterUpdateRecord>");
            return SignDocument(sb.ToString(), "hash", _keys.DocumentKey);
        }

        private string ApplicationUpdate(string rulesUrl, string billboardsUrl)
        {
            // Sign a copy of the installer, then split it into name.000, name.001, ...
            string signedInstaller = Path.Combine(TempFolder(), PatchName);
            File.Copy(Installer, signedInstaller, true);
            if (!Unsigned)
            {
                _keys.SignFile(signedInstaller);
            }
            byte[] patch = File.ReadAllBytes(signedInstaller);

            string chunksFolder = "apps/" + Build + "/chunks/";
            StringBuilder chunks = new StringBuilder();
            int count = 0;
            for (int offset = 0; offset < patch.Length; offset += ChunkSize)
            {
                int size = Math.Min(ChunkSize, patch.Length - offset);
                byte[] chunk = new byte[size];
                Array.Copy(patch, offset, chunk, 0, size);
                string suffix = count.ToString("000");
                Write(chunksFolder + PatchName + "." + suffix, chunk);
                chunks.Append("<Chunk_Info suffix_number=\"" + suffix + "\" hash=\"" + Keys.Sha256Hex(chunk) + "\" chunk_size_in_bytes=\"" + size + "\" />");
                count++;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<Application_Update hash=\"false\"><Applications>");
            sb.Append("<Application_Data hash=\"" + Keys.Sha256Hex(patch) + "\">");
            sb.Append(Element("cur_version", Build));
            sb.Append(Element("update_to", NewBuild));
            sb.Append(Element("OS", Os));
            sb.Append(Element("url_to_rules", rulesUrl));
            sb.Append(Element("url_to_billboards", billboardsUrl));
            sb.Append(Element("file_size", patch.Length.ToString()));
            sb.Append("<file_chunk>");
            sb.Append(Element("chunk_file_url", _baseUrl + chunksFolder));
            sb.Append(Element("chunk_file_name", PatchName));
            sb.Append(Element("file_suffix_length", "3"));
            sb.Append(Element("chunk_size_in_bytes", ChunkSize.ToString()));
            sb.Append(Element("total_file_chunks", count.ToString()));
            sb.Append("<chunks>" + chunks + "</chunks>");
            sb.Append("</file_chunk>");
            sb.Append("<match version=\"1\">");
            sb.Append(Element("OS", Os));
            sb.Append(Element("languages", Languages));
            sb.Append("</match>");
            sb.Append("</Application_Data></Applications></Application_Update>");
            return SignDocument(sb.ToString(), "hash", _keys.DocumentKey);
        }

        // Each --rule DLL:CLASS:MESSAGE: the DLL signed with C and zipped as ruleN.zip.
        private string RuleMaster()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Rule_Master hash=\"false\"><rules>");
            for (int i = 0; i < Rules.Count; i++)
            {
                string[] parts = Rules[i].Split(new[] { ':' }, 3);
                if (parts.Length != 3)
                {
                    throw new ArgumentException("--rule wants DLL:CLASS:MESSAGE, got " + Rules[i]);
                }
                string dllName = Path.GetFileName(parts[0]);
                string signedDll = Path.Combine(TempFolder(), dllName);
                File.Copy(parts[0], signedDll, true);
                if (!Unsigned)
                {
                    _keys.SignFile(signedDll);
                }

                string zipName = "rule" + (i + 1) + ".zip";
                byte[] zip = Zip(signedDll);
                Write("rules/" + zipName, zip);

                sb.Append("<Rule_Info hash=\"" + Keys.Sha256Hex(zip) + "\">");
                sb.Append(Element("dll_name", dllName));
                sb.Append(Element("class_name", parts[1]));
                sb.Append(Element("strings_file_name", ""));
                sb.Append(Element("settings_file_name", ""));
                sb.Append(Element("xml_message_in", parts[2]));
                sb.Append(Element("zipfile_name", zipName));
                sb.Append(Element("url", _baseUrl + "rules/"));
                sb.Append(Element("order", (i + 1).ToString()));
                sb.Append("</Rule_Info>");
            }
            sb.Append("</rules></Rule_Master>");
            return SignDocument(sb.ToString(), "hash", _keys.DocumentKey);
        }

        // Each --billboard LANG:HTMLFILE: the html zipped as board_LANG.zip.
        private string BillboardMaster()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Billboard_Master hash=\"false\"><billboards>");
            foreach (string billboard in Billboards)
            {
                string[] parts = billboard.Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                {
                    throw new ArgumentException("--billboard wants LANG:HTMLFILE, got " + billboard);
                }
                string zipName = "board_" + parts[0] + ".zip";
                byte[] zip = Zip(parts[1]);
                Write("billboards/" + zipName, zip);

                sb.Append("<Billboard_Info hash=\"" + Keys.Sha256Hex(zip) + "\">");
                sb.Append(Element("lang", parts[0]));
                sb.Append(Element("zipfile_name", zipName));
                sb.Append(Element("url", _baseUrl + "billboards/"));
                sb.Append(Element("html_file_name", Path.GetFileName(parts[1])));
                sb.Append("</Billboard_Info>");
            }
            sb.Append("</billboards></Billboard_Master>");
            return SignDocument(sb.ToString(), "hash", _keys.DocumentKey);
        }

        // doc carries attr="false" on its root element (the first occurrence): sign that text, then put the signature in.
        private static string SignDocument(string doc, string attr, System.Security.Cryptography.RSA key)
        {
            string placeholder = attr + "=\"false\"";
            int at = doc.IndexOf(placeholder, StringComparison.Ordinal);
            if (at < 0 || at > doc.IndexOf('>'))
            {
                throw new InvalidOperationException("no " + placeholder + " on the root element");
            }
            string signature = Keys.SignText(key, doc);
            return doc.Substring(0, at) + attr + "=\"" + signature + "\"" + doc.Substring(at + placeholder.Length);
        }

        // C's signature over the node content as XmlDocument's InnerXml gives it back; the content must read back unchanged.
        private string SignNodeContent(string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.LoadXml("<node>" + content + "</node>");
            string inner = doc.DocumentElement.InnerXml;
            if (inner != content)
            {
                throw new InvalidOperationException("node content does not read back as written: " + inner);
            }
            return Keys.SignText(_keys.VendorKey, inner);
        }

        private static string Element(string name, string text)
        {
            return "<" + name + ">" + Esc(text) + "</" + name + ">";
        }

        private static string Esc(string text)
        {
            return SecurityElement.Escape(text);
        }

        private static byte[] Zip(string file)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                }
                return memory.ToArray();
            }
        }

        private string _tempFolder;

        private string TempFolder()
        {
            if (_tempFolder == null)
            {
                _tempFolder = Path.Combine(Path.GetTempPath(), "updateserver-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_tempFolder);
            }
            return _tempFolder;
        }

        private void Write(string relative, string text)
        {
            Write(relative, new UTF8Encoding(false).GetBytes(text));
        }

        private void Write(string relative, byte[] data)
        {
            string path = Path.Combine(OutDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }
}
