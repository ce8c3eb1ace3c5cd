using System;
using System.IO;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.controllers;
using appupdatercore.Win32;
using appupdaterrules8;
using System.Collections.Generic;

namespace appupdatercore.utility
{
    /// <summary>
    /// Reads the application's location, version and locale from the overrides file or the
    /// registry. It also builds settings and string tables from XML and key files.
    /// </summary>
    public class CustomerFileSupport
    {
        #region location of application

        /// <summary>
        /// 1) Tries to get the installation path of the application by relative path.
        /// 2) If there is no relative path, it defaults to reading the value out of the Registry. 
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationPath()
        {
            // Try a relative path first.
            string path = _UseRelativePath();
            
            // Enforce the original behavior.
            if (string.IsNullOrEmpty(path))
            {
                // Try the Registry for a path.
                path = GetApplicationPathFromRegistry();
            }
            
            return path;
        }

        /// <summary>
        /// Returns the path of the application from the Registry.
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationPathFromRegistry()
        {
            // Reads under HKLM at RegistryBaseDir, using the configured value name after trimming.
            return NativeMethods.GetHKLMRegistryValue(
                    InstallInfoRegistryKeyFinder.RegistryBaseDir,
                    ApplicationController.Instance.Settings.RegistryInstallPath.Trim()
                );
        }

        /// <summary>
        /// This path is only valid in a special case where the AppUpdater is inside a Charm directory.
        /// </summary>
        /// <returns></returns>
        private static string _UseRelativePath()
        {
            // The path is relative to the current working directory, not to the executable. The
            // returned prefix ends in a backslash so that a file name can be appended, and null
            // means the prefix does not apply.
            return File.Exists(@"..\..\bin\" + ApplicationController.Instance.Settings.OverrideFileName) ? @"..\..\bin\" : null;
        }

        #endregion

        #region location of current applciation version

        /// <summary>
        /// Looks at the rules file on the relative path for the application version, and
        /// then looks to the Registry as a fallback.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetApplicationVersionFromOverridesFile(string filePath)
        {
            // Try first to read from the rules file.
            string version = _UseRelativePathApplicationVersion(filePath);
            
            // If that fails, we'll go to the Registry.
            if (string.IsNullOrEmpty(version))
            {
                version = _GetApplicationVersionFromRegistry();
            }

            return version;
        }

        /// <summary>
        /// Does a "registry read" of the application version.
        /// </summary>
        /// <returns></returns>
        private static string _GetApplicationVersionFromRegistry()
        {
            return NativeMethods.GetHKLMRegistryValue(
                InstallInfoRegistryKeyFinder.RegistryBaseDir,
                ApplicationController.Instance.Settings.RegistryInstallVersion.Trim()
            );
        }

        /// <summary>
        /// Reads the version from the rules file.
        /// </summary>
        /// <returns></returns>
        private static string _UseRelativePathApplicationVersion(string filePath)
        {
            // When there is no relative prefix, null plus filePath is just filePath, so the file
            // is opened relative to the working directory.
            string path = _UseRelativePath() + filePath;

            string version = "";

            string l_sMajorVersion = "0";
            string l_sMinorVersion = "0";
            string l_sBuildID = "0";
            string l_sRevision = "00";

            char[] splitChar = { '=' };

            try
            {
                using (TextReader tl = File.OpenText(path))
                {
                    string cl = tl.ReadLine();
                    while (cl != null)
                    {
                        string lowered = cl.ToLowerInvariant().Trim();
                        // Key names match as case-insensitive substrings, and lines containing '*'
                        // are skipped. A line matching several names counts only for the first
                        // branch that matches.
                        if (lowered.Contains("majorversion") && !lowered.Contains("*"))
                        {
                            // Splitting into at most two parts keeps any later '=' in the value. A
                            // matching line without '=' throws, and the catch below turns that
                            // into "".
                            l_sMajorVersion = cl.Split(splitChar, 2)[1].Trim();
                        }
                        else if (lowered.Contains("minorversion") && !lowered.Contains("*"))
                        {
                            l_sMinorVersion = cl.Split(splitChar, 2)[1].Trim();
                        }
                        else if (lowered.Contains("buildid") && !lowered.Contains("*"))
                        {
                            l_sBuildID = cl.Split(splitChar, 2)[1].Trim();
                        }
                        else if (lowered.Contains("revision") && !lowered.Contains("*"))
                        {
                            l_sRevision = cl.Split(splitChar, 2)[1].Trim();
                        }

                        cl = tl.ReadLine();
                    }
                }

                version = l_sMajorVersion + "." + l_sMinorVersion + "." + l_sBuildID + "." + l_sRevision;
            }
            catch (Exception)
            {
            }

            // Returns "" on any failure, such as a missing file or a malformed line, which makes
            // the caller fall back to the registry.
            return version;
        }

        #endregion

        #region Overrides File Functions

        public static void GetCustomerLocaleFromOverridesFile(ref string customer, ref string variant, ref string lang)
        {
            customer = "";
            variant = "";
            lang = "";

            // Unlike the version reader, failures here, such as a missing file, propagate to the
            // caller.
            using (TextReader tl = File.OpenText(GetApplicationPath() + ApplicationController.Instance.Settings.OverrideFileName))
            {
                string cl = tl.ReadLine();
                while (cl != null)
                {
                    // The line is lowercased before values are taken, so customer, variant and
                    // lang always come back lowercase. If there is no '=', IndexOf gives -1 and
                    // the whole line becomes the value.
                    cl = cl.ToLowerInvariant().Trim();
                    if (cl.Contains("customer") && !cl.Contains("*"))
                    {
                        customer = cl.Substring(cl.IndexOf("=") + 1);
                    }
                    if (cl.Contains("variant") && !cl.Contains("*"))
                    {
                        variant = cl.Substring(cl.IndexOf("=") + 1);
                    }
                    if (cl.Contains("language") && !cl.Contains("*"))
                    {
                        lang = cl.Substring(cl.IndexOf("=") + 1);
                        lang = lang.Trim();

                        // jump to next line if language is commented out
                        if (lang.Length > 0)
                            if (lang[0] == '#')
                            {
                                cl = tl.ReadLine();
                                continue;
                            }
                        // decode Optimal to language
                        lang = GetLanguage(lang.Trim(), true);
                    }

                    cl = tl.ReadLine();
                }
            }

            customer = customer.Trim();
            variant = variant.Trim();
            lang = lang.Trim();
        }

        #endregion

        #region Language handeling

        public static bool IsRTLLanguage
        {
            get
            {
                string sLanguage = GetLanguage(ApplicationController.Instance.Settings.MyLanguage, true);
                // Only "he" and "ar" count as right-to-left, compared case-sensitively after
                // "optimal" is resolved.
                return (sLanguage == "he") || (sLanguage == "ar");
            }
        }

        // won't decode unless it is "Optimal"
        // thus be sure your language is valid
        public static string GetLanguage(string language, bool bStripEnglish)
        {
            string lang = language;

            if (string.IsNullOrEmpty(lang))
            {
                return "";
            }

            // Null or empty gives "". The "optimal" match ignores case, and any other value is
            // returned unchanged.
            if (lang.ToLowerInvariant() == "optimal")
            {
                return MapLanguages.FindLanguage(bStripEnglish, GetLanguageFile());
            }
            else
            {
                return language;
            }
        }

        private static string GetLanguageFile()
        {
            return ApplicationController.Instance.Settings.LangIDFileName.Trim();
        }

        #endregion

        #region XML Settings

        /// <summary>
        /// builds a table of settings with the base settings overriden by more
        /// customer and variant specific settings.
        /// b: contains the settings referenced in the settings.xml:
        /// <key name="Web_Access_URL" value="..."/>
        /// </summary>
        public static void LoadSettings(string fileName, string customer, string variant, Dictionary<string, string> d)
        {
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);

                // Layers default/default, then customer/default, then customer/variant, so that
                // more specific values overwrite earlier ones. If several modules fit one layer,
                // the last one in the document wins.
                var l = xmlDoc.GetElementsByTagName("module");

                // there will be 1-3 nodes found
                var nodes = new XmlNode[3];

                foreach (XmlNode n in l)
                {
                    if ((n.Attributes != null) && (n.Attributes["cust"] != null) && (n.Attributes["var"] != null))
                    {
                        if ((n.Attributes["cust"].Value == "default") && (n.Attributes["var"].Value == "default"))
                        {
                            nodes[0] = n;
                        }
                        else if ((n.Attributes["cust"].Value == customer) && (n.Attributes["var"].Value == "default"))
                        {
                            nodes[1] = n;
                        }
                        else if ((n.Attributes["cust"].Value == customer) && (n.Attributes["var"].Value == variant))
                        {
                            nodes[2] = n;
                        }
                    }
                }

                foreach (XmlNode n in nodes)
                {
                    if (n != null)
                    {
                        AddSettings(n, d);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Both failure paths end the process instead of returning. A missing directory is
                // not a FileNotFoundException and therefore exits with FileAccessDenied, as do XML
                // parse errors.
                Environment.ExitCode = (int)MeldanixExitCode.MissingFiles;
                Environment.Exit(Environment.ExitCode);
            }
            catch (Exception)
            {
                Environment.ExitCode = (int)MeldanixExitCode.FileAccessDenied;
                Environment.Exit(Environment.ExitCode);
            }
        }

        private static void AddSettings(XmlNode node, IDictionary<string, string> d)
        {
            if (d == null)
            {
                return;
            }
            
            foreach (XmlNode n in node.ChildNodes)
            {
                if ((n.Name == "key") && (n.Attributes != null))
                {
                    // Name and value are trimmed. A key without either attribute is skipped, but
                    // an empty value is stored.
                    string nameKey = (n.Attributes["name"] == null) ? null : n.Attributes["name"].Value.Trim();
                    string value = (n.Attributes["value"] == null) ? null : n.Attributes["value"].Value.Trim();

                    if ((nameKey != null) && (value != null))
                    {
                        AddOrReplace(d, nameKey, value);
                    }
                }
            }
        }

        /// <summary>
        /// adds string resources for the most specific customer/variant/language-id
        /// b contains the strings referenced in strings.xml:
        /// <string>
        /// <substring name="pausebutton">Pause Download</substring>
        /// </string>
        /// </summary>
        public static void LoadStrings(string fileName, string customer, string variant, string language, Dictionary<string, string> d)
        {
            // Unlike LoadSettings, load and parse errors propagate to the caller.
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(fileName);

            var l = xmlDoc.GetElementsByTagName("module");

            // there will be 1-6 nodes loaded, the most specific one taking preference
            var nodes = new XmlNode[6];

            foreach (XmlNode n in l)
            {
                if ((n.Attributes != null) &&
                    (n.Attributes["cust"] != null) &&
                    (n.Attributes["var"] != null) &&
                    (n.Attributes["lang"] != null))
                {
                    if ((n.Attributes["cust"].Value == "default") &&
                        (n.Attributes["var"].Value == "default") &&
                        (n.Attributes["lang"].Value == "en"))
                    {
                        nodes[0] = n;
                    }

                    // This is a separate if rather than else-if, so when language is "en" a
                    // default/default/en module fills both slot 0 and slot 1. Layers run from
                    // least to most specific, each English one before the requested language. For
                    // example, a key present only in default/default/en still appears when a
                    // customer module lacks it.
                    if ((n.Attributes["cust"].Value == "default") &&
                        (n.Attributes["var"].Value == "default") &&
                        (n.Attributes["lang"].Value == language))
                    {
                        nodes[1] = n;
                    }
                    else if ((n.Attributes["cust"].Value == customer) &&
                        (n.Attributes["var"].Value == "default") &&
                        (n.Attributes["lang"].Value == "en"))
                    {
                        nodes[2] = n;
                    }
                    else if ((n.Attributes["cust"].Value == customer) &&
                        (n.Attributes["var"].Value == "default") &&
                        (n.Attributes["lang"].Value == language))
                    {
                        nodes[3] = n;
                    }
                    else if ((n.Attributes["cust"].Value == customer) &&
                        (n.Attributes["var"].Value == variant) &&
                        (n.Attributes["lang"].Value == "en"))
                    {
                        nodes[4] = n;
                    }
                    else if ((n.Attributes["cust"].Value == customer) &&
                        (n.Attributes["var"].Value == variant) &&
                        (n.Attributes["lang"].Value == language))
                    {
                        nodes[5] = n;
                    }
                }
            }

            foreach (XmlNode n in nodes)
            {
                if (n != null)
                {
                    AddStrings(n, d);
                }
            }
        }

        private static void AddStrings(XmlNode node, IDictionary<string, string> d)
        {
            if (d == null)
            {
                return;
            }

            //will return all the strings tags children
            foreach (XmlNode n in node.ChildNodes)
            {
                //if ths child node is a string type node check that is element is what we are looking for
                if ((n.Name == "string") && n.HasChildNodes && (n.ChildNodes.Count == 1) && (n.FirstChild.Name == "substring"))
                {
                    // Only a string element whose single child is a substring element is read. The
                    // name attribute is trimmed.
                    string key = (n.FirstChild.Attributes == null) || (n.FirstChild.Attributes["name"] == null)
                                     ? null
                                     : n.FirstChild.Attributes["name"].Value.Trim();

                    //if current node is a string element and has sub node text
                    if (n.FirstChild.HasChildNodes && (n.FirstChild.ChildNodes.Count == 1) && (n.FirstChild.FirstChild.NodeType == XmlNodeType.Text))
                    {
                        // Unlike settings values, the text is kept untrimmed, exactly as written.
                        string value = n.FirstChild.FirstChild.Value;

                        if ((key != null) && (value != null))
                        {
                            //use an internal method as it provided consistency
                            AddOrReplace(d, key, value);
                        }
                    }
                }
            }
        }

        private static void AddOrReplace(IDictionary<string, string> d, string key, string value)
        {
            if (d == null)
            {
                return;
            }

            // The last write wins, which is what lets later, more specific layers override earlier
            // ones.
            if (d.ContainsKey(key))
            {
                d[key] = value;
            }
            else
            {
                d.Add(key, value);
            }
        }

        #endregion XML Settings

        #region KEY Settings

        /// <summary>
        /// Load the contents of a customer settings file into a hash table.
        /// Each call to this function will append the contents of the file to the table,
        /// replacing the values of keys that are already present.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="d"></param>
        public static void LoadKeys(string fileName, Dictionary<string, string> d)
        {
            // A null, empty or missing file name leaves the table unchanged.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return;
            }

            using (TextReader tr = File.OpenText(fileName))
            {
                RemoveHeader(tr);
                ExtractKeyPair(tr, d);
            }
        }

        /// <summary>
        /// Extract the key/value pair from the current streamreader location.
        /// Commented out lines (with #) are discarded.
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="d"></param>
        private static void ExtractKeyPair(TextReader tr, IDictionary<string, string> d)
        {
            if (d == null)
            {
                return;
            }

            string currentLine = tr.ReadLine();
            if (currentLine == null)
            {
                return;
            }

            // strip off any leading or trailing whitespace
            currentLine = currentLine.Trim();
            char[] splitChar = {'='};

            while (currentLine != null)
            {
                currentLine = currentLine.Trim();

                // read in the tokens into the table
                string[] l_SplitTokens = currentLine.Split(splitChar, 2);
                // Lines without '=' are ignored. The split happens at the first '=', so "url=a=b"
                // stores key "url" with value "a=b".
                if (l_SplitTokens.Length > 1)
                {
                    l_SplitTokens[0] = l_SplitTokens[0].Trim();
                    l_SplitTokens[1] = l_SplitTokens[1].Trim();

                    // An empty key or a key starting with '#' marks a commented-out line.
                    if (l_SplitTokens[0].Length == 0 || l_SplitTokens[0][0] == '#')
                    {
                        // This is a commented-out line.  Don't read it in.
                        currentLine = tr.ReadLine();
                        continue;
                    }

                    if (d.ContainsKey(l_SplitTokens[0]))
                    {
                        d[l_SplitTokens[0]] = l_SplitTokens[1];
                    }
                    else
                    {
                        d.Add(l_SplitTokens[0], l_SplitTokens[1]);
                    }
                }

                // read the next line in
                currentLine = tr.ReadLine();
            }
        }

        /// <summary>
        /// We use a while loop that aggresively removes the header at the beginning of the files.
        /// </summary>
        /// <param name="tr"></param>
        public static void RemoveHeader(TextReader tr)
        {
            string cl = tr.ReadLine(); // read first line
            while (cl != null)
            {
                cl = cl.Trim();
                if (cl.Contains("*/"))
                {
                    break;
                }
                cl = tr.ReadLine();
            }
        }
        #endregion
    }
}
