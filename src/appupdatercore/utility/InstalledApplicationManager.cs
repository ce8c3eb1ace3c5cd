/*
 * Builds the list of installed applications from registry subkeys and per-application XML records.
 * LoadInstalledApplications enumerates the InstallInfo subkeys through
 * InstallInfoRegistryKeyFinder and loads the XML file each subkey points to. It picks a title for
 * the requested language and wraps the subkey, title, icon path and record into a BuildIdentifier.
 * A subkey whose XML fails to load, or whose processing throws, is logged and skipped, so the
 * array holds only the subkeys that succeeded.
 */
using System;
using appupdatercore.models;
using System.Collections.Generic;
using System.Xml;

namespace appupdatercore.utility
{
    public class LocalizedName
    {
        public string LanguageID = "";
        public string AppName = "";
    }

    public class InstalledApplicationRecord
    {
        public string BuildID = "";
        public string Customer = "";
        public string Variant = "";
        /// <summary>
        /// "1" stays the value when the XML has no Schema element, because the loader passes this
        /// value as the fallback.
        /// </summary>
        public string Schema = "1";
        public List<LocalizedName> ApplicationNames = new List<LocalizedName>();

        /// <summary>
        /// Returns the AppName of the first entry whose LanguageID matches case-insensitively.
        /// Without a match it returns the last entry with an empty LanguageID seen before the loop
        /// stopped. For example, with ("", "Tool") and ("DE", "Werkzeug"), Title("de") gives
        /// "Werkzeug" and Title("fr") gives "Tool".
        /// </summary>
        public string Title(string language)
        {
            string name = "";
            string fallback = "";

            foreach (var localizedName in ApplicationNames)
            {
                if (String.IsNullOrEmpty(localizedName.LanguageID)) //ignore language
                {
                    fallback = localizedName.AppName;
                }

                if (localizedName.LanguageID.ToLowerInvariant() != language.ToLowerInvariant()) //skip if language doesn't match
                {
                    continue;
                }
                else
                {
                    name = localizedName.AppName;
                    break;
                }
            }

            // A matching entry with an empty AppName also falls back here; with no match and no
            // empty-ID entry, the result is "".
            return (String.IsNullOrEmpty(name)) ? fallback : name;
        }
    }

    public class InstalledApplicationManager
    {
        /// <summary>
        /// Returns null after logging on any load or parse failure, such as a missing file or
        /// malformed XML; LoadInstalledApplications treats null as "skip this subkey".
        /// </summary>
        public static InstalledApplicationRecord LoadInstalledApplicationRecordFromXml(string fileName)
        {
            try
            {
                var returnValue = new InstalledApplicationRecord();
                
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);

                returnValue.BuildID = GetXmlText(xmlDoc, "/InstalledApplicationRecord/BuildID");
                returnValue.Customer = GetXmlText(xmlDoc, "/InstalledApplicationRecord/Customer");
                returnValue.Variant = GetXmlText(xmlDoc, "/InstalledApplicationRecord/Variant");
                returnValue.Schema = GetXmlText(xmlDoc, "/InstalledApplicationRecord/Schema", returnValue.Schema);
                
                var l = xmlDoc.SelectNodes("/InstalledApplicationRecord/ApplicationNames/LocalizedName");
                // With no name list, the record is returned with an empty ApplicationNames.
                if (l == null)
                {
                    return returnValue;
                }
                
                foreach (XmlNode n in l)
                {
                    // Paths are relative to each LocalizedName node; a missing child element gives
                    // "".
                    var record = new LocalizedName()
                        {
                            LanguageID = GetXmlText(n, "LanguageID"),
                            AppName = GetXmlText(n, "AppName")
                        };
                    returnValue.ApplicationNames.Add(record);
                }
                
                return returnValue;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("InstalledApplicationManager.LoadInstalledApplicationRecordFromXml: " + e);
                return null;
            }
        }
        
        /// <summary>
        /// Returns the InnerText of the first node matching the path, or otherwise when none
        /// matches. An element that exists but is empty returns "", not otherwise, so
        /// &lt;Schema/&gt; yields "" instead of "1".
        /// </summary>
        private static string GetXmlText(XmlNode xml, string path, string otherwise = "")
        {
            XmlNode n = xml.SelectSingleNode(path);
            if (n != null)
            {
                if (n.InnerText != null)
                {
                    return n.InnerText;
                }
            }

            return otherwise;
        }

        public static BuildIdentifier[] LoadInstalledApplications(string language)
        {
            var identifiers = new List<BuildIdentifier>();
            List<string> subkeyNames = InstallInfoRegistryKeyFinder.SubKeyNames();

            // A missing or empty subkey list gives an empty array, never null.
            if ((subkeyNames == null) || (subkeyNames.Count == 0))
            {
                return new BuildIdentifier[] { };
            }

            foreach (var subkey in subkeyNames)
            {
                try
                {
                    // Any exception from the registry lookups or the BuildIdentifier creation is
                    // caught below per subkey, so one bad entry does not stop the rest.
                    var record = LoadInstalledApplicationRecordFromXml(InstallInfoRegistryKeyFinder.GetXmlPath(subkey));
                    if (record == null)
                    {
                        continue;
                    }

                    string title = record.Title(language);
                    var executionPath = InstallInfoRegistryKeyFinder.GetIconExtractionPath(subkey);
                    identifiers.Add(BuildIdentifier.CreateFromInstalledApplicationRecord(subkey, title, executionPath, record));
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Installed application(" + subkey + ") failed to parse: " + e);
                }
            }

            return identifiers.ToArray();
        }
    }
}
