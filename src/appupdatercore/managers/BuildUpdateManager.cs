/*
 * Drives the update flow for builds, from finding each build's update to running its installer. A
 * signed master record is downloaded, and each build selected for install gets an update URL and
 * an urgency flag from it. That URL then yields a signed list of per-build records, from which the
 * entry matching the OS and language is chosen. LaunchInstallation validates the downloaded patch
 * in the root download folder, unzips it when needed, optionally checks its certificate and runs
 * it with flags taken from the command line. The download and parse steps return null on success
 * and an ApplicationWorkerResult on failure, so each caller must stop at the first non-null
 * result. CleanOrphanedDownloads deletes aged files and folders but spares the folders of patches
 * in the current request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.applicationworkers;
using appupdatercore.controllers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules8;
namespace appupdatercore.managers
{
    /// <summary>
    /// Holds static members only, and they share no fields: all state lives in
    /// ApplicationController.Instance and in the BuildIdentifier objects passed in.
    /// </summary>
    class BuildUpdateManager
    {
        /// <summary>
        /// The private constructor keeps the class from being created, since every member is
        /// static.
        /// </summary>
        private BuildUpdateManager()
        {
        }

        /// <summary>
        /// Get the root Download folder where files are temporarily stored while being installed from
        /// </summary>
        public static string GetRootDownloadFolder()
        {
            // The path ends in a backslash, so callers such as ArchivePatch and LaunchInstallation
            // append a patch filename directly with no separator.
            return string.Format("{0}\\MelvaTo\\Update\\Binaries\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        /// <summary>
        /// Download and add Update urls to all build objects
        /// </summary>
        public static ApplicationWorkerResult DownloadAndAttachBuildUpdateUrls()
        {
            string xml;
            string url = null;
            // url starts null, so DownloadMasterRecordXml reads the master record address from
            // settings; xml is only used when awr is null.
            ApplicationWorkerResult awr = DownloadMasterRecordXml(out xml, ref url);
            if (awr != null)
            {
                return awr;
            }

            // Any failure in the download, the signature check or the parsing comes back as a
            // non-null ApplicationWorkerResult, and null means every selected build was processed.
            return AttachBuildUpdateUrlsFromXml(xml);
        }


        /// <summary>
        /// Download the master record xml from the web
        /// </summary>
        public static ApplicationWorkerResult DownloadMasterRecordXml(out string masterRecordXml, ref string masterUrl)
        {
            // masterUrl is a ref parameter, so a caller passing null or empty gets back the
            // settings value that was actually used.
            if (string.IsNullOrEmpty(masterUrl))
            {
                masterUrl = SettingsManager.Instance.Value("url.master.record");
            }
            Logger.Instance.Info("Master URL: " + masterUrl);

            masterRecordXml = ApplicationController.DownloadText(masterUrl);
            if (string.IsNullOrEmpty(masterRecordXml))
            {
                // An empty or null download is reported with the connectivity message, although
                // the exit code names a bad record format.
                return new ApplicationWorkerResult(MeldanixExitCode.InvalidMasterRecordFormat, StringsManager.Instance.Value("internet.connectivity.issues"));
            }
            // The signature is checked against the MasterUpdateRecord element before any parsing,
            // so an unsigned or changed record never reaches AttachBuildUpdateUrlsFromXml through
            // DownloadAndAttachBuildUpdateUrls.
            if (!ApplicationController.ValidateSignature(masterRecordXml, "MasterUpdateRecord"))
            {
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord signature, xml = " + masterRecordXml);
                return new ApplicationWorkerResult(MeldanixExitCode.InvalidMasterSignature, StringsManager.Instance.Value("no.update.found"));
            }
            return null;
        }

        /// <summary>
        /// Parse the Master Update Record xml and attach the url to all build identifiers
        /// </summary>
        public static ApplicationWorkerResult AttachBuildUpdateUrlsFromXml(string masterRecordXml)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                // With no resolver, DTDs and external entities in the downloaded text are not
                // fetched or expanded while it loads.
                xml.XmlResolver = null;
                xml.LoadXml(masterRecordXml);

                XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);
                foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
                {
                    // Builds not selected for install are skipped, so they keep whatever UpdateUrl
                    // and HasUrgentUpdate values they already had.
                    if (build.SelectedForInstall)
                    {
                        // The exact build ID is tried first. Only when it finds no URL is the hint
                        // taken from the ID tried.
                        build.UpdateUrl = FindBuildUpdateUrl(xml, build.ID, ns);
                        if (build.UpdateUrl == null)
                        {
                            build.UpdateUrl = FindBuildUpdateUrl(xml, build.ExtractHintFromID(), ns);
                            if (build.UpdateUrl != null)
                            {
                                // Urgency is looked up with the same key that produced the URL, so
                                // a build matched by its hint never reads the urgency of a record
                                // for its full ID.
                                build.HasUrgentUpdate = FindBuildUpdateUrgency(xml, build.ExtractHintFromID(), ns);
                            }
                        }
                        else
                        {
                            build.HasUrgentUpdate = FindBuildUpdateUrgency(xml, build.ID, ns);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading or from the lookups is turned into an
                // InvalidMasterRecordFormat result. Builds that were updated before the failure
                // keep their new values.
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord xml parsing: " + ex + "\nxml = " + masterRecordXml);
                return new ApplicationWorkerResult(MeldanixExitCode.InvalidMasterRecordFormat, StringsManager.Instance.Value("error.parsing.xml"));
            }

            return null;
        }

        /// <summary>
        /// Returns every non-empty BuildID in document order, duplicates included. If LoadXml
        /// fails, the result is an empty list, with no error result returned.
        /// </summary>
        public static List<string> GetBuildIdsInXml(string masterRecordXml)
        {
            List<string> bids = new List<string>();
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(masterRecordXml);

                XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);
                foreach (XmlNode node in GetRecordNodes(xml, ns))
                {
                    string bid = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                    if (!string.IsNullOrEmpty(bid))
                    {
                        bids.Add(bid);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord xml parsing: " + ex + "\nxml = " + masterRecordXml);
            }

            return bids;
        }

        private static XmlNodeList GetRecordNodes(XmlDocument xml, XmlNamespaceManager ns)
        {
            // The absolute path means only Record elements under the MasterUpdateRecord root's
            // RecordList are considered.
            return xml.SelectNodes("/MasterUpdateRecord/RecordList/Record", ns);
        }

        /// <summary>
        /// Search for the build id within the xml and return the associated url
        /// </summary>
        private static string FindBuildUpdateUrl(XmlDocument xml, string find, XmlNamespaceManager ns)
        {
            // Records are scanned in document order and the first one whose BuildID equals find
            // wins, so later duplicates are ignored.
            XmlNodeList nodes = GetRecordNodes(xml, ns);
            foreach (XmlNode node in nodes)
            {
                string buildId = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                if (buildId != null && buildId == find)
                {
                    // The URL text of the matched record is returned as is. If this yields null,
                    // the caller treats the ID as unmatched and falls back to the hint.
                    return XmlUtility.GetXmlChildNodeText(node, "Url", ns);
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors FindBuildUpdateUrl but returns true when the first matching record has any
        /// non-empty Urgency text. For example, "low" counts as urgent, while a missing or empty
        /// element or no matching record gives false.
        /// </summary>
        private static bool FindBuildUpdateUrgency(XmlDocument xml, string find, XmlNamespaceManager ns)
        {
            XmlNodeList nodes = GetRecordNodes(xml, ns);
            foreach (XmlNode node in nodes)
            {
                string buildId = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                if (buildId != null && buildId == find)
                {
                    string urgencyNodeText = XmlUtility.GetXmlChildNodeText(node, "Urgency", ns);
                    return !string.IsNullOrEmpty(urgencyNodeText);
                }
            }

            return false;
        }

        /// <summary>
        /// Load Build Update Record
        /// </summary>
        public static ApplicationWorkerResult LoadBuildUpdateRecord(BuildIdentifier build)
        {
            appupdatercore.utility.OperatingSystem os = appupdatercore.utility.OperatingSystem.GetCurrentOperatingSystem();
            // The identifier has the form "<Platform> <MajorVersion> <Architecture>", joined by
            // single spaces, and each record's Match compares the build against this string and
            // the language.
            string osIdentifier = os.Platform + " " + os.MajorVersion + " " + os.Architecture;
            string language = ApplicationController.Instance.GetLanguage(false);
            Logger.Instance.Info("OS identifier is: '" + osIdentifier + "'");

            string xml;
            List<BuildUpdateRecord> records = new List<BuildUpdateRecord>();
            // Needs build.UpdateUrl set beforehand, normally by AttachBuildUpdateUrlsFromXml,
            // because that URL is what gets downloaded.
            ApplicationWorkerResult result = GetAllBuildUpdateRecords(build, records, out xml);
            if (result != null)
            {
                return result;
            }

            foreach (BuildUpdateRecord record in records)
            {
                // The first record in document order that matches wins. Its sizing checks are
                // logged but do not stop it from being assigned.
                if (record.Match(build, osIdentifier, language))
                {
                    record.CheckAndLogSizingErrors();
                    build.UpdateRecord = record;
                    return null;
                }
            }
            Logger.Instance.Error("BuildUpdateManager.LoadBuildUpdateRecord failed to match OS, xml = " + xml);

            // Reached when the list is empty or no record fits this OS and language, and it leaves
            // build.UpdateRecord unchanged.
            return new ApplicationWorkerResult(MeldanixExitCode.UpdateNotFound, StringsManager.Instance.Value("no.update.found"));
        }

        /// <summary>
        /// Appends every record, matching or not, to build.AllUpdateRecords without clearing it
        /// first, so calling this twice for one build duplicates the entries.
        /// </summary>
        public static ApplicationWorkerResult LoadAllBuildUpdateRecords(BuildIdentifier build)
        {
            string xml;
            List<BuildUpdateRecord> records = new List<BuildUpdateRecord>();
            ApplicationWorkerResult result = GetAllBuildUpdateRecords(build, records, out xml);
            if (result != null)
            {
                return result;
            }

            foreach (BuildUpdateRecord record in records)
            {
                build.AllUpdateRecords.Add(record);
            }
            return null;
        }

        /// <summary>
        /// Fetch all the build records from the build update xml
        /// </summary>
        private static ApplicationWorkerResult GetAllBuildUpdateRecords(BuildIdentifier build, List<BuildUpdateRecord> records, out string buildUpdateXml)
        {
            Logger.Instance.Info("Build(" + build.ID + ") update url: " + build.UpdateUrl);
            // An empty download, which includes a failed one, is reported as lost connectivity
            // with the URL logged.
            buildUpdateXml = ApplicationController.DownloadText(build.UpdateUrl);
            if (string.IsNullOrEmpty(buildUpdateXml))
            {
                Logger.Instance.Error("Lost connectivity: " + build.UpdateUrl);
                return new ApplicationWorkerResult(MeldanixExitCode.DownloadException, StringsManager.Instance.Value("Lost.Connectivity"));
            }
            // As with the master record, the signature on the Application_Update element is
            // checked before any XML is parsed.
            if (!ApplicationController.ValidateSignature(buildUpdateXml, "Application_Update"))
            {
                Logger.Instance.Error("BuildUpdateManager.LoadBuildUpdateRecord failed on Application_Update signature, xml = " + buildUpdateXml);
                return new ApplicationWorkerResult(MeldanixExitCode.InvalidApplicationSpecificSignature, StringsManager.Instance.Value("update.sha.error"));
            }

            // Parse XML
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            // Unlike the master record parsing, malformed XML here is not caught, so the exception
            // reaches the caller of LoadBuildUpdateRecord or LoadAllBuildUpdateRecords.
            xml.LoadXml(buildUpdateXml);

            XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);
            XmlNodeList nodes = xml.SelectNodes("/Application_Update/Applications/Application_Data", ns);
            if (nodes == null)
            {
                // A null node list is treated as success with no records, and
                // LoadBuildUpdateRecord then reports UpdateNotFound.
                return null;
            }

            // Collect the records
            foreach (XmlNode node in nodes)
            {
                // Records are appended to the list the caller owns, in document order, which is
                // the order the OS matching later relies on.
                records.Add(BuildUpdateRecord.CreateFromXml(node, ns));
            }

            return null;
        }

        #region Archive and clean only patches installed by update (security scanner might find odd files from ccleaner and the like)
        /// <summary>
        /// All cleanups share one try block, so an exception in an early folder skips every later
        /// folder, including the log folder.
        /// </summary>
        public static void CleanOrphanedDownloads()
        {
            try
            {
                // A null setting converts to 0, which makes every item older than the current
                // moment eligible. A non-numeric value throws here and is only logged.
                int daysToMaintainOrphans = Convert.ToInt32(SettingsManager.Instance.Value("days.delete.orphan.downloads"));
                Logger.Instance.Info("CleanOrphanedDownloads older than " + daysToMaintainOrphans + " days");

                // Download and root directory
                CleanOrphanedFiles(GetRootDownloadFolder(), daysToMaintainOrphans);
                // The root download folder is cleaned twice: once for loose files, which have no
                // exemption, and once for subfolders such as unzipped patches.
                CleanOrphanedFolders(GetRootDownloadFolder(), daysToMaintainOrphans);
                CleanOrphanedFolders(BuildUpdateRule.DownloadRootFolder, daysToMaintainOrphans);

                // Clean up old billboard files
                CleanOrphanedFolders(Billboard.DownloadRootFolder, daysToMaintainOrphans);

                // Clean up old log files
                CleanOrphanedFiles(Logger.LogFolder, daysToMaintainOrphans);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to CleanOrphanedDownloads: " + ex);
            }
        }

        /// <summary>
        /// Delete orphaned folders found on the specified path that is older than daysToMaintainOrphans
        /// </summary>
        private static void CleanOrphanedFolders(string path, int daysToMaintainOrphans)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                return;
            }
            DirectoryInfo[] dis = di.GetDirectories();
            DateTime now = DateTime.UtcNow;
            foreach (DirectoryInfo info in dis)
            {
                // LaunchInstallation unzips a patch into a folder named after the patch file
                // without its extension, so folders belonging to builds in the current request are
                // kept whatever their age.
                if (ApplicationController.Instance.ExecutionRequest.ContainsBuildUpdateWithPatchFilenameWithoutExtension(info.Name))
                {
                    continue;
                }
                // Age is measured from creation time in UTC. For example, with 7 days, a folder
                // created 8 days ago gives a creation time plus 7 days that is one day before now,
                // so it is deleted.
                if (info.CreationTimeUtc.AddDays(daysToMaintainOrphans) < now)
                {
                    Logger.Instance.Info("Deleting orphaned folder: " + di + "\\" + info.Name);
                    FileSystemHelper.DeleteFolder(di + "\\" + info.Name);
                    continue;
                }
            }
        }

        /// <summary>
        /// Delete orphaned files found on the specified path that is older than daysToMaintainOrphans
        /// </summary>
        private static void CleanOrphanedFiles(string path, int daysToMaintainOrphans)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                return;
            }
            // Only files directly in the folder are checked. Subfolders are left to
            // CleanOrphanedFolders, and no patch-name exemption applies here.
            FileInfo[] fis = di.GetFiles();
            DateTime now = DateTime.UtcNow;
            foreach (FileInfo info in fis)
            {
                if (info.CreationTimeUtc.AddDays(daysToMaintainOrphans) < now)
                {
                    Logger.Instance.Info("Deleting orphaned file: " + di + "\\" + info.Name);
                    FileSystemHelper.DeleteFile(di + "\\" + info.Name);
                    continue;
                }
            }
        }

        public static void ArchivePatch(BuildIdentifier build)
        {
            // Requires build.UpdateRecord to be set, since the patch path comes from its
            // PatchFilename under the root download folder.
            FileInfo oldInfo = new FileInfo(GetRootDownloadFolder() + build.UpdateRecord.PatchFilename);
            string archiveFolder = string.Format("{0}\\MelvaTo\\Update\\Archive\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // CreateDirectory does nothing when the folder already exists, so repeated archiving
            // needs no existence check.
            Directory.CreateDirectory(archiveFolder);
            try
            {
                Logger.Instance.Info("Archiving paths: " + oldInfo.FullName + " to " + archiveFolder + oldInfo.Name);
                // File.Copy is called without overwrite, so when a file with the same name is
                // already archived it throws, and the failure is only logged.
                File.Copy(oldInfo.FullName, archiveFolder + oldInfo.Name);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Archive failed: " + ex);
            }
        }

        /// <summary>
        /// Returns false when validation, unzipping, the certificate check, the start or (when
        /// waiting) the exit code fails. The sleep is applied only after success, and the patch is
        /// deleted only after an awaited installer succeeds.
        /// </summary>
        public static bool LaunchInstallation(BuildIdentifier build, bool waitForExit, int sleep)
        {
            bool success = true;

            Logger.Instance.Debug(string.Format("LaunchInstallation build({0}), waitForExit({1}), sleep({2})", build.ID, waitForExit, sleep));
            FileInfo info = new FileInfo(GetRootDownloadFolder() + build.UpdateRecord.PatchFilename);
            // The patch stays open for reading with read-only sharing throughout the launch, so
            // other processes cannot write to it between validation and execution.
            using (FileStream oldStream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Verify the patch before allowing installing
                if (!ChunkedFileDownloader.Validate(build, oldStream, info.FullName))
                {
                    Logger.Instance.Error("The patch failed to validate, refusing to install: " + info.FullName);
                    return false;
                }

                #region Unzip and run it

                //XP has an issue with running executables directly from within zip files, so we'll start it from an unzipped folder
                FileStream tmpStream = null;
                try
                {
                    FileInfo runner = info;
                    // The extension is compared in lower case, so ".ZIP" and ".zip" are both
                    // unzipped.
                    if (info.Extension.ToLowerInvariant() == ".zip")
                    {
                        Logger.Instance.Info("Detected that patch is a zip, so unzipping it: " + info.FullName);
                        // The target folder is placed beside the patch and named after it without
                        // its extension. For example, "p1.zip" unzips into a "p1" folder, which
                        // CleanOrphanedFolders then spares.
                        string dir = info.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(info.Name);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        if (FileSystemHelper.Unzip(info.FullName, dir))
                        {
                            // make sure we unzipped
                            runner = new FileInfo(dir + "\\" + Path.GetFileNameWithoutExtension(info.Name) + ".exe");
                            if (!File.Exists(runner.FullName))
                            {
                                Logger.Instance.Error("Patch was unzipped on patch file is not valid: " + runner.FullName);
                                return false;
                            }
                            // Holding the extracted executable open with read-only sharing blocks
                            // writes to it until the finally block releases it after the launch.
                            tmpStream = new FileStream(runner.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        else
                        {
                            // A failed unzip is logged but does not stop the launch: runner still
                            // points at the zip itself.
                            Logger.Instance.Error("Patch detected as zip, but failed to unzip: " + info.FullName);
                        }
                    }

                    // When the request requires it, the signature on the file to be run must
                    // verify, and its certificate must be found in the local machine store under
                    // the name checked below.
                    if (ApplicationController.Instance.ExecutionRequest.RequirePatchCertificateCheck)
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cert = ContentValidationUtility.LoadCertificateFromSignedFile(runner.FullName);
                        if (!ContentValidationUtility.VerifyCertificateOnFile(runner.FullName))
                        {
                            Logger.Instance.Error("Certificate on patch file is not valid: " + runner.FullName);
                            return false;
                        }
                        if (!ContentValidationUtility.FindCertificateInStore("PelviMex, Inc.", System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, cert))
                        {
                            Logger.Instance.Error("Certificate on patch file is not found in the " + System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine + "(PelviMex, Inc.) cert store: " + runner.FullName);
                            return false;
                        }
                    }

                    // Mono's Process.Start reads '\' as a separator where its file names keep it: put a copy where it looks.
                    string started = runner.FullName.Replace('\\', '/');
                    if (Path.DirectorySeparatorChar != '\\' && started != runner.FullName)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(started));
                        File.Copy(runner.FullName, started, true);
                    }
                    // UseShellExecute is false, so the file is started directly as an executable
                    // rather than opened through a file association.
                    ProcessStartInfo psi = new ProcessStartInfo(runner.FullName);
                    psi.UseShellExecute = false;

                    //OPTIONS
                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("notasks"))
                    {
                        // This is the first flag, so it sets Arguments outright, while each later
                        // flag adds a single space when text is already there.
                        psi.Arguments = "/noschdtasks";
                    }

                    //Silent Mode --NA option to MelvaTo, this tells installer to not launch on successful completion of update
                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("noautolaunch"))
                    {
                        // For example, with only the noautolaunch and silent options given, the
                        // final arguments are "/NA /noui".
                        if (psi.Arguments != "")
                            psi.Arguments += " ";
                        psi.Arguments += "/NA";
                    }

                    //If Dell system then add appropriate variant
                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("plugin"))
                    {
                        SMBIOSManager mgr = SMBIOSManager.Load();

                        // The variant flag is added only when the plugin option is given and the
                        // SMBIOS manufacturer and product strings contain the checked names,
                        // ignoring case.
                        if (mgr != null && ContainsIgnoreCase(mgr.T1_Manufacturer(), "dell"))
                        {
                            string theProduct = mgr.T1_Product();
                            if (ContainsIgnoreCase(theProduct, "optiplex") ||
                                ContainsIgnoreCase(theProduct, "latitude") ||
                                ContainsIgnoreCase(theProduct, "precision"))
                            {
                                if (psi.Arguments != "")
                                    psi.Arguments += " ";
                                psi.Arguments += "/variant bc";
                            }
                        }
                    }

                    // /noui
                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("silent"))
                    {
                        if (psi.Arguments != "")
                            psi.Arguments += " ";
                        psi.Arguments += "/noui";
                    }

                    // pass parent's pid so it can wait for us to complete
                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("parentid"))
                    {
                        if (psi.Arguments != "")
                            psi.Arguments += " ";
                        // The value passed is the argument given with the parentid option,
                        // forwarded unchanged.
                        psi.Arguments += "/browserpid " + ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("parentid").Argument;
                    }

                    Process process = new Process();
                    process.StartInfo = psi;
                    process.EnableRaisingEvents = true;

                    try
                    {
                        Logger.Instance.Info("Installing: " + runner.FullName + ", bid = " + build.ID);
                        Logger.Instance.Info("Arguments: " + psi.Arguments);

                        if (process.Start())
                        {
                            if (waitForExit)
                            {
                                Logger.Instance.Debug(string.Format("Installer has been launched (pid={0}), waiting for it to complete...", process.Id));
                                // Blocks with no timeout until the installer exits.
                                process.WaitForExit();
                                int? errorCode = null;
                                try
                                {
                                    // If the exit code cannot be read, errorCode stays null. A
                                    // null compared with 0 counts as not equal, so it is treated
                                    // as a failure.
                                    errorCode = process.ExitCode;
                                }
                                catch
                                {
                                }
                                // The exit code is logged at error level whatever its value,
                                // including 0.
                                Logger.Instance.Error("Launching the installer has returned the error code: " + (errorCode.HasValue ? errorCode.ToString() : "<null>"));
                                if (errorCode != 0)
                                {
                                    success = false;
                                }
                            }
                            else
                            {
                                Logger.Instance.Debug("Installer has been launched, not waiting for it to complete.");
                            }
                        }
                        else
                        {
                            Logger.Instance.Error("Installer did not start.");
                            success = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("Launching the installer has thrown an exeception: " + ex);
                        success = false;
                    }
                    finally
                    {
                        // The Process object is disposed whether the start succeeded, failed or
                        // threw, and this does not end the installer itself.
                        process.Dispose();
                    }

                }
                finally
                {
                    if (tmpStream != null)
                    {
                        tmpStream.Dispose();
                    }
                }
            }

            if (!success)
            {
                return false;
            }

            // The sleep happens after both streams are closed, giving the installer time to start
            // before the caller continues.
            if (sleep > 0)
            {
                // Give it some time to start up, before continuing
                Thread.Sleep(sleep);
            }

            // If the installation was awaited, delete the patch
            if (!waitForExit)
            {
                // When not waiting, the patch file is left in place, since the installer may still
                // be running from it.
                return true;
            }
            #endregion
            Logger.Instance.Info("Delete install patch: " + info.FullName);
            // Only the patch file is deleted. An unzipped folder beside it remains until
            // CleanOrphanedDownloads removes it.
            FileSystemHelper.DeleteFile(info.FullName);

            return true;
        }

        private static bool ContainsIgnoreCase(string outer, string inner)
        {
            // note: any inputs that are null are interpreted as empty
            if (string.IsNullOrEmpty(outer) || string.IsNullOrEmpty(inner))
                return false;

            // The comparison is ordinal and ignores case. An empty inner string gives false here,
            // while String.Contains would return true for it.
            return (outer.IndexOf(inner, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        #endregion
    }
}
