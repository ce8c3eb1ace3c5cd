/*
 * Describes one rule package listed in an update's XML: a zip to download plus the dll, class,
 * strings and settings file names inside it, and an Order used for sorting. CreateFromXml fills
 * the descriptive properties, and the calculated path properties combine them under a per-user
 * application data folder. Each instance gets its own GUID folder, so two rule objects never share
 * a download location. The Downloaded, Validated and Execute properties have public setters and
 * are left to callers to update as the rule is processed; SetFailure records a failed run.
 */
using System;
using System.Xml;
using System.IO;
using appupdatercore.applicationworkers;
using appupdatercore.utility;

namespace appupdatercore.models
{
    public class BuildUpdateRule
    {
        #region Some calculated properties


        /// <summary>
        /// A new GUID is created for each instance and used as a folder level in DownloadFolder.
        /// </summary>
        private readonly Guid TotallyUniqueRunID = Guid.NewGuid();
        public static string DownloadRootFolder
        {
            get
            {
                return string.Format("{0}\\MelvaTo\\Update\\Rules\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
        }


        /// <summary>
        /// For example, with a zip named "rule.zip", this becomes
        /// "&lt;AppData&gt;\MelvaTo\Update\Rules\&lt;guid&gt;\rule". The zip, dll, settings and
        /// strings paths all sit in this folder.
        /// </summary>
        public string DownloadFolder
        {
            get
            {
                return string.Format("{0}{1}\\{2}", DownloadRootFolder, TotallyUniqueRunID, Path.GetFileNameWithoutExtension(ZipFilename));
            }
        }

        public string DownloadZipPath
        {
            get
            {
                return DownloadFolder + "\\" + Path.GetFileName(ZipFilename);
            }
        }
        public string DownloadDllPath
        {
            get
            {
                return DownloadFolder + "\\" + DllName;
            }
        }

        public string SettingsPath
        {
            get
            {
                return DownloadFolder + "\\" + SettingsFilename;
            }
        }

        public string StringsPath
        {
            get
            {
                return DownloadFolder + "\\" + StringsFilename;
            }
        }

        #endregion


        #region Default Public Properties


        public string Signature
        {
            get; private set;
        }
        public string Url
        {
            get; private set;
        }

        public string DllName
        {
            get; private set;
        }
        public string ClassName
        {
            get; private set;
        }

        public string StringsFilename
        {
            get; private set;
        }

        public string SettingsFilename
        {
            get; private set;
        }

        public string XmlMessageIn
        {
            get; private set;
        }
        public string ZipFilename
        {
            get; private set;
        }

        /// <summary>
        /// Defaults to 0 and is kept when the XML has no order element. It is the key used by
        /// BuildUpdateRecord.SortRules.
        /// </summary>
        public int Order
        {
            get; set;
        }

        #endregion
        #region Extended Properties

        public bool Downloaded
        {
            get; set;
        }

        public bool Validated
        {
            get; set;
        }

        public bool ExecutePassed
        {
            get; set;
        }
        public int ExecuteErrorCode
        {
            get; set;
        }

        public string ExecuteXmlOut
        {
            get; set;
        }

        #endregion
        private BuildUpdateRule(BuildIdentifier build)
        {
            Order = 0;

            Downloaded = false;
            Validated = false;
            ExecutePassed = false;
        }

   
        /// <summary>
        /// Builds a rule with fixed example values instead of XML.
        /// </summary>
        public static BuildUpdateRule DEBUG_Create(BuildIdentifier build)
        {
            return new BuildUpdateRule(build)
            {
                Signature = "",
                DllName = "example.dll",
                ClassName = "Example",
                StringsFilename = "",
                SettingsFilename = "",
                XmlMessageIn = "",
                ZipFilename = "example.zip",
                Url = "http://www.example.com/rule",
            };



        }

        public static BuildUpdateRule CreateFromXml (BuildIdentifier build, XmlNode node, XmlNamespaceManager ns)
        {

            var ruleInfo = new BuildUpdateRule(build);      
            
            ruleInfo.Signature = node.Attributes?["hash"]?.Value ?? "";
            ruleInfo.DllName = XmlUtility.GetXmlChildNodeText(node, "dll_name", ns);
            ruleInfo.ClassName = XmlUtility.GetXmlChildNodeText(node, "class_name", ns);
            ruleInfo.StringsFilename = XmlUtility.GetXmlChildNodeText(node, "strings_file_name", ns);
            ruleInfo.SettingsFilename = XmlUtility.GetXmlChildNodeText(node, "settings_file_name", ns);
            ruleInfo.XmlMessageIn = XmlUtility.GetXmlChildNodeText(node, "xml_message_in", ns);
            ruleInfo.ZipFilename = XmlUtility.GetXmlChildNodeText(node, "zipfile_name", ns);
           
            // The base URL text is joined directly with the zip name, so the XML base URL must end
            // with its own separator.
            ruleInfo.Url = XmlUtility.GetXmlChildNodeText(node, "url", ns) + ruleInfo.ZipFilename;
            ruleInfo.Order = XmlUtility.GetXmlChildNodeInt32(node, "order", ns, ruleInfo.Order);
            return ruleInfo;

        }

        /// <summary>
        /// Stores the worker's exit code as an int and clears any previous output.
        /// </summary>
        internal void SetFailure(ApplicationWorkerResult result)
        {
            ExecutePassed = false;
            ExecuteErrorCode = (int) result.ExitCode;

            ExecuteXmlOut = "";

        }

        public override string ToString()
        {
            // Uses the first value that is not null; an empty string still counts and stops the
            // fallback.
            return ClassName ?? DllName ?? ZipFilename ?? "";
        }
    }


}
