/*
 * Checks the update infrastructure and prints an XML report to the console; it does not install
 * anything. DoWork downloads the protected public key, cleans orphaned downloads, and loads the
 * master record, replacing the request's builds with the builds listed there. It then loads each
 * build's app-specific records, loads and optionally runs the rules, and downloads every update's
 * chunks. Each step adds elements under the shared infrastructure root, with error children where
 * something fails, and the final document gets a PASS or FAIL result attribute. A failure in the
 * key step or the master step ends the check; the last three steps always all run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules8;

namespace appupdatercore.applicationworkers
{
    internal class ValidateInfrastructureApplicationWorker : ApplicationWorkerBase
    {
        /// <summary>
        /// Root element of the report; every step adds its nodes below it, so one instance holds
        /// the report of one run.
        /// </summary>
        private readonly XmlNode root;
        private readonly XmlDocument doc = new XmlDocument();

        public ValidateInfrastructureApplicationWorker()
        {
            // AppendChild returns the node it added, so root refers to the element inside doc.
            root = doc.AppendChild(doc.CreateElement("infrastructure"));
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // We must get the protected public key before the master record,
            // because the master public key is protected by the protected public key:
            if (!DownloadProtectedPublicKey(e))
            {
                // Writes the partial report with a FAIL result; e.Result already holds the failure
                // that the key step set.
                WriteDocToConsole(false);
                return;
            }

            BuildUpdateManager.CleanOrphanedDownloads();

            // On success this is the updatePaths element, which LoadAppSpecificInfo fills with one
            // from element per build.
            XmlNode buildsNode = LoadBuildsFromMaster(e);
            if (null == buildsNode)
            {
                WriteDocToConsole(false);
                return;
            }

            // first step of LoadAllBuildUpdateRecords:
            bool success = LoadAppSpecificInfo(buildsNode, e);

            // second step of LoadAllBuildUpdateRecords:
            success &= DownloadAndExecuteRules(e);

            // last step of LoadAllBuildUpdateRecords:
            success &= DownloadUpdates(buildsNode);

            // success is true only if all three steps succeeded; because &= does not
            // short-circuit, all three ran even after an earlier failure.
            WriteDocToConsole(success);
            // This overwrites any specific failure code the steps stored in e.Result, so a run
            // that reaches this point ends with only UpdateSuccessful or UpdateFailed.
            e.Result = new ApplicationWorkerResult(success ? MeldanixExitCode.UpdateSuccessful : MeldanixExitCode.UpdateFailed);
        }

        private void WriteDocToConsole(bool success)
        {
            XmlAttribute node;
            // Marks the root with PASS or FAIL before the document is written out.
            if (null != root.Attributes)
            {
                node = root.Attributes.Append(doc.CreateAttribute("result"));
                node.Value = success ? "PASS" : "FAIL";
            }

            StringBuilder stringBuilder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                IndentChars = " ",
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = Encoding.UTF8
            };

            // An XmlWriter over a StringBuilder writes a utf-16 declaration, whatever Encoding the
            // settings name.
            using (XmlWriter writer = XmlWriter.Create(stringBuilder, settings))
            {
                doc.Save(writer);
            }

            // Replaces utf-16 with utf-8 only within the first 56 characters, which cover the
            // declaration, so the text of the document after it is left unchanged.
            stringBuilder.Replace(
                Encoding.Unicode.WebName,
                Encoding.UTF8.WebName,
                0,
                56); // <-- Force it to say UTF-8, not UTF-16

            Console.WriteLine(stringBuilder.ToString());
        }

        /// <summary>
        /// Lists every update record of each build that has one, under that build's from element.
        /// Unless skip-chunks is given, it also downloads the record's chunks and lists each chunk
        /// with its URL, file name, signature and any validation error. Returns false if any
        /// download or any chunk validation fails.
        /// </summary>
        private bool DownloadUpdates(XmlNode buildsNode)
        {
            bool success = true;

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.HasUpdateRecord)
                {
                    continue;
                }

                string rootFolder = BuildUpdateManager.GetRootDownloadFolder();
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }

                // Find the matching to node:
                XmlNode tos = GetBuildNode(buildsNode, build.ID);

                // GetBuildNode finds the from element that LoadAppSpecificInfo added for this
                // build ID; that step runs earlier and adds one for every build.
                foreach (BuildUpdateRecord record in build.AllUpdateRecords)
                {
                    XmlNode toNode = tos.AppendChild(doc.CreateElement("to"));
                    if (null != toNode.Attributes)
                    {
                        toNode.Attributes.Append(doc.CreateAttribute("bdid")).Value = record.UpdateTo;
                        toNode.Attributes.Append(doc.CreateAttribute("os")).Value = record.OperatingSystem;
                        // Languages are joined with commas, so en and de give en,de; a null array
                        // gives an empty attribute.
                        string langList = "";
                        if (record.Languages != null)
                        {
                            for (int iLang = 0; iLang < record.Languages.Length; iLang++)
                            {
                                if (iLang > 0) langList += ",";
                                langList += record.Languages[iLang];
                            }
                        }
                        toNode.Attributes.Append(doc.CreateAttribute("langs")).Value = langList;

                        toNode.Attributes.Append(doc.CreateAttribute("chunksUrl")).Value = record.ChunksUrl;
                        toNode.Attributes.Append(doc.CreateAttribute("filename")).Value = record.PatchFilename;
                        toNode.Attributes.Append(doc.CreateAttribute("fileSize")).Value = record.FileSize.ToString();
                        toNode.Attributes.Append(doc.CreateAttribute("signature")).Value = record.Signature;                       
                        
                        // With skip-chunks, the to element keeps its attributes but gets no chunk
                        // children and no download error, so it can never fail the run.
                        if (ApplicationController.Instance.CommandLineManager.HasGivenOption("skip-chunks"))
                        {// If the skip-chunks switch is used, we don't tell the caller the files are not there.
                            continue;
                        }

                        // Download chunks locally to see what comes down:
                        ChunkedFileDownloader chunkedFileDownloader = new ChunkedFileDownloader(
                            build,
                            record,
                            ApplicationController.Instance.DownloadUtility.Proxy);

                        // The chunk list below is still reported when Download fails, so each
                        // invalid chunk also gets its own error element.
                        if (!chunkedFileDownloader.Download())
                        {
                            AppendErrorNode(toNode, "Failed to download chunks");
                            success = false;
                        }

                        for (int i = 0; i < record.Chunks.Length; i++)
                        {
                            FileChunk chunk = record.Chunks[i];
                            XmlNode chunkNode = toNode.AppendChild(doc.CreateElement("chunk"));
                            if (null != chunkNode.Attributes)
                            {
                                chunkNode.Attributes.Append(doc.CreateAttribute("url")).Value = record.GetChunkUrl(i);
                                chunkNode.Attributes.Append(
                                    doc.CreateAttribute("filename")).Value = record.GetChunkFilename(i);
                                chunkNode.Attributes.Append(doc.CreateAttribute("signature")).Value = chunk.Signature;
                                if (!chunk.Valid)
                                {
                                    AppendErrorNode(chunkNode, "Validation failed");
                                    success = false;
                                }
                            }
                        }
                    }
                }
            }

            return success;
        }
        /// <summary>
        /// Loads each distinct rules URL once across all builds and records, and lists its rules
        /// under a rules element. When the request allows rule execution, it also runs each rule.
        /// Returns false on any load failure or any execution failure.
        /// </summary>
        private bool DownloadAndExecuteRules(DoWorkEventArgs e)
        {
            bool success = true;
            List<string> usedRuleUrls = new List<string>();

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.HasUpdateRecord)
                {
                    continue;
                }

                foreach (BuildUpdateRecord record in build.AllUpdateRecords)
                {
                    // usedRuleUrls removes duplicates, so two records that share a rules URL
                    // produce one rules element and one load.
                    if (string.IsNullOrEmpty(record.RulesUrl)
                        || usedRuleUrls.Contains(record.RulesUrl))
                    {
                        continue;
                    }

                    usedRuleUrls.Add(record.RulesUrl);

                    XmlNode rulesNode = root.AppendChild(doc.CreateElement("rules"));
                    if (null != rulesNode.Attributes)
                    {
                        rulesNode.Attributes.Append(doc.CreateAttribute("url")).Value = record.RulesUrl;

                        // A non-null result means the rules could not be loaded. Only the two
                        // codes below get a specific error message, but any code fails the run and
                        // becomes e.Result.
                        ApplicationWorkerResult result = RuleManager.LoadRules(build, record);
                        if (null != result)
                        {
                            if (result.ExitCode == MeldanixExitCode.EmptyRuleMasterRecord)
                            {
                                AppendErrorNode(rulesNode, "Empty rule master record");
                            }
                            else if (result.ExitCode == MeldanixExitCode.InvalidRuleMasterRecordSignature)
                            {
                                AppendErrorNode(rulesNode, "Invalid rule master record signature");
                            }

                            e.Result = result;
                            success = false;
                            // Skips sorting and listing the rules of this record.
                            continue;
                        }

                        // Rules are sorted first, so the report and the execution follow the
                        // sorted order.
                        record.SortRules();

                        foreach (BuildUpdateRule rule in record.Rules)
                        {
                            // Append every rule entry no matter what
                            XmlNode ruleNode = rulesNode.AppendChild(doc.CreateElement("rule"));
                            if (null != ruleNode.Attributes)
                            {
                                ruleNode.Attributes.Append(doc.CreateAttribute("url")).Value = rule.Url;
                                ruleNode.Attributes.Append(doc.CreateAttribute("className")).Value = rule.ClassName;
                                ruleNode.Attributes.Append(doc.CreateAttribute("dllName")).Value = rule.DllName;

                                if (ApplicationController.Instance.ExecutionRequest.ExecuteRules)
                                {
                                    // An execution failure marks the run as failed but leaves
                                    // e.Result unchanged; codes other than the three below add no
                                    // error element.
                                    result = RuleManager.DownloadAndExecuteRule(rule);
                                    if (null != result)
                                    {
                                        switch (result.ExitCode)
                                        {
                                            case MeldanixExitCode.InvalidRuleRecordSignature:
                                                AppendErrorNode(ruleNode, "Invalid signature");
                                                break;
                                            case MeldanixExitCode.RuleSigningConflict:
                                                AppendErrorNode(ruleNode, "Signing conflict");
                                                break;
                                            case MeldanixExitCode.RuleExecutionFailure:
                                                AppendErrorNode(ruleNode, "Execution error");
                                                break;
                                        }

                                        success = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return success;
        }
        /// <summary>
        /// Adds a from element with the build ID for every build, then loads that build's update
        /// records from its app-specific URL. A build without an update URL gets an error element
        /// but does not make the method return false. A load failure does make it return false, and
        /// its result becomes e.Result; a later failing build overwrites an earlier one.
        /// </summary>
        private bool LoadAppSpecificInfo(XmlNode buildsNode, DoWorkEventArgs e)
        {
            bool success = true;

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                XmlNode fromNode = buildsNode.AppendChild(doc.CreateElement("from"));
                if (null != fromNode.Attributes)
                {
                    fromNode.Attributes.Append(doc.CreateAttribute("bdid")).Value = build.ID;

                    if (!build.HasUpdateUrl)
                    {
                        AppendErrorNode(fromNode, "No appspecific url");
                    }
                    else
                    {
                        fromNode.Attributes.Append(doc.CreateAttribute("appspecificUrl")).Value = build.UpdateUrl;
                        ApplicationWorkerResult result = BuildUpdateManager.LoadAllBuildUpdateRecords(build);
                        if (null != result)
                        {
                            // DownloadException and the signature code get their own messages; any
                            // other code is reported as no updates found.
                            switch (result.ExitCode)
                            {
                                case MeldanixExitCode.DownloadException:
                                    AppendErrorNode(fromNode, "Appspecific url does not exist");
                                    break;
                                case MeldanixExitCode.InvalidApplicationSpecificSignature:
                                    AppendErrorNode(fromNode, "Invalid signature on appspecific xml");
                                    break;
                                default:
                                    AppendErrorNode(fromNode, "No updates found");
                                    break;
                            }

                            e.Result = result;
                            success = false;
                        }
                    }
                }
            }

            return success;
        }
        /// <summary>
        /// Reads the master record, rebuilds the request's build list from the IDs in it, and then
        /// attaches each build's app-specific URL. Returns the updatePaths element on success, or
        /// null after adding an error element and setting e.Result.
        /// </summary>
        private XmlNode LoadBuildsFromMaster(DoWorkEventArgs e)
        {
            string xml;
            CommandLineOption option = ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("masterurl");
            // Without the masterurl option, url starts as null. It is passed by ref, so the report
            // records whatever value DownloadMasterRecordXml leaves in it.
            string url = null == option ? null : option.Argument;
            ApplicationWorkerResult result = BuildUpdateManager.DownloadMasterRecordXml(out xml, ref url);
            XmlNode masterNode = root.AppendChild(doc.CreateElement("masterRecord"));
            if (null != masterNode.Attributes)
            {
                masterNode.Attributes.Append(doc.CreateAttribute("url")).Value = url;
            }

            if (null != result)
            {
                // Any failure other than InvalidMasterSignature is reported as an invalid format.
                AppendErrorNode(masterNode, MeldanixExitCode.InvalidMasterSignature == result.ExitCode ? "Invalid Signature" : "Invalid Format");
                e.Result = result;
                return null;
            }

            XmlNode updatesNode = masterNode.AppendChild(doc.CreateElement("updatePaths"));
            List<string> ids = BuildUpdateManager.GetBuildIdsInXml(xml);
            // A master record with no build IDs fails with UpdateNotFound.
            if (0 == ids.Count)
            {
                AppendErrorNode(updatesNode, "There are no builds in the master xml.");
                e.Result = new ApplicationWorkerResult(MeldanixExitCode.UpdateNotFound);
                return null;
            }

            // Refresh builds from the master update xml (New builds may exist)
            List<BuildIdentifier> buildIdentifiers = new List<BuildIdentifier>();
            foreach (string id in ids)
            {
                buildIdentifiers.Add(BuildIdentifier.CreateFromBuildID(id, "", Application.StartupPath));
            }
            // Because the builds are replaced here, every later step works on the builds named in
            // the master record, not on the builds the request started with.
            ApplicationController.Instance.ExecutionRequest.SetBuilds(buildIdentifiers);

            result = BuildUpdateManager.AttachBuildUpdateUrlsFromXml(xml);
            if (null != result)
            {
                AppendErrorNode(updatesNode, "Failed to find appspecific urls");
                e.Result = result;
                return null;
            }

            return updatesNode;
        }
        /// <summary>
        /// Takes the URL from the publickeyurl option, or else from the url.public.key setting,
        /// downloads the protected public key and stores it on the controller. Returns true only
        /// when a non-empty key comes back; otherwise it turns the download status into an error
        /// element and a result.
        /// </summary>
        private bool DownloadProtectedPublicKey(DoWorkEventArgs e)
        {
            CommandLineOption option = ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("publickeyurl");
            string url = null == option ? SettingsManager.Instance.Value("url.public.key") : option.Argument;
            XmlNode publicKeyNode = root.AppendChild(doc.CreateElement("protectedPublicKey"));

            if (null != publicKeyNode.Attributes)
            {
                publicKeyNode.Attributes.Append(doc.CreateAttribute("url")).Value = url;
            }

            // An empty URL fails with MissingFiles before any download is tried.
            if (string.IsNullOrEmpty(url))
            {
                AppendErrorNode(publicKeyNode, "The protected public key url is empty");
                e.Result = new ApplicationWorkerResult(MeldanixExitCode.MissingFiles);
                return false;
            }

            CheckForUpdatesApplicationWorker.ProtectedKeyStatus status;
            ApplicationController.Instance.PublicKey = CheckForUpdatesApplicationWorker.DownloadProtectedPublicKey(url, out status);
            // A non-empty key counts as success, whatever the status says.
            if (!string.IsNullOrEmpty(ApplicationController.Instance.PublicKey))
            {
                return true;
            }

            // ProxyAuthFailure and KeyFormatFailure get their own codes; any other status is
            // reported as no internet.
            switch (status)
            {
                case CheckForUpdatesApplicationWorker.ProtectedKeyStatus.ProxyAuthFailure:
                    AppendErrorNode(publicKeyNode, "407 Download Error");
                    e.Result = new ApplicationWorkerResult(MeldanixExitCode.Proxy407, StringsManager.Instance.Value("proxy.407.prompt"));
                    break;

                case CheckForUpdatesApplicationWorker.ProtectedKeyStatus.KeyFormatFailure:
                    AppendErrorNode(publicKeyNode, "Invalid Public Key Format");
                    e.Result = new ApplicationWorkerResult(MeldanixExitCode.InvalidPublicKeyFormat, StringsManager.Instance.Value("interenet.connection.required"));
                    break;

                default:
                    AppendErrorNode(publicKeyNode, "No Internet");
                    e.Result = new ApplicationWorkerResult(MeldanixExitCode.NoInternet, StringsManager.Instance.Value("interenet.connection.required"));
                    break;
            }

            return false;
        }

        /// <summary>
        /// Searches the direct children in order for the element whose bdid attribute equals id;
        /// returns null when none matches.
        /// </summary>
        private static XmlNode GetBuildNode(XmlNode buildsNode, string id)
        {
            foreach (XmlNode node in buildsNode)
            {
                if (null != node.Attributes)
                {
                    XmlAttribute buildIdAttribute = node.Attributes["bdid"];
                    if (null != buildIdAttribute && buildIdAttribute.Value == id)
                    {
                        return node;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Adds an error child that carries the message; does nothing for a node that has no owner
        /// document.
        /// </summary>
        private static void AppendErrorNode(XmlNode node, string message)
        {
            if (null == node.OwnerDocument)
            {
                return;
            }

            XmlNode errorNode = node.AppendChild(node.OwnerDocument.CreateElement("error"));
            if (null == errorNode.Attributes)
            {
                return;
            }

            errorNode.Attributes.Append(node.OwnerDocument.CreateAttribute("message")).Value = message;
        }
    }
}
