/*
 * Downloads billboard images in the background for every build that is selected for install and
 * whose update record names a billboards URL. For each such build it fetches the billboard master
 * XML and checks its signature. For each Billboard_Info entry in the current language, it then
 * downloads the zip, checks its hash and unzips it. Each billboard that succeeds is added to its
 * record's collection under the record's lock and announced to the application controller. The
 * loader is a single shared instance whose one BackgroundWorker is started by LoadAsync.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.models;
using appupdatercore.utility;

namespace appupdatercore.controllers
{
    internal class BillboardLoader
    {
        #region Singleton
        private static readonly object _syncRoot = new Object();
        private static BillboardLoader _instance;
        /// <summary>
        /// Double-checked locking: the read outside the lock serves the common case, and the second
        /// check inside the lock stops two threads from both creating an instance.
        /// </summary>
        public static BillboardLoader Instance
        {
            get
            {
                // Lazy
                if (_instance != null) return _instance;

                lock (_syncRoot)
                {
                    // Check again, in case it was set during the lock
                    if (_instance != null) return _instance;

                    return _instance = new BillboardLoader();
                }
            }
        }

        private BillboardLoader()
        {
            // Create Background worker to load images
            this._backgroundWorker = new BackgroundWorker();
            this._backgroundWorker.WorkerSupportsCancellation = true;
            this._backgroundWorker.WorkerReportsProgress = false;
            this._backgroundWorker.DoWork += new DoWorkEventHandler(LoadBillboardsAsync_DoWork);
            // An exception thrown in DoWork ends up in e.Error and is only logged here; no caller
            // is told about it.
            this._backgroundWorker.RunWorkerCompleted += (sender, e) => { if (e.Error != null) Logger.Instance.Error("BillboardLoader failed: " + e.Error); };
        }
        #endregion

        private readonly BackgroundWorker _backgroundWorker;

        /// <summary>
        /// RunWorkerAsync throws InvalidOperationException while a load is still running, so two
        /// loads cannot overlap.
        /// </summary>
        public void LoadAsync()
        {
            this._backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Only raises the cancellation flag; DoWork checks it between billboard entries, so a
        /// download already in progress finishes first.
        /// </summary>
        public void CancelAsync()
        {
            if (this._backgroundWorker.IsBusy)
            {
                this._backgroundWorker.CancelAsync();
            }
        }

        private static void LoadBillboardsAsync_DoWork(object sender, DoWorkEventArgs e)
        {
            // The language is read once at the start, so a language change during the load does
            // not change which billboards are fetched.
            string language = ApplicationController.Instance.GetLanguage(false);

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.SelectedForInstall || !build.HasUpdateRecord || String.IsNullOrEmpty(build.UpdateRecord.BillboardsUrl))
                {
                    continue;
                }

                string xml = ApplicationController.DownloadText(build.UpdateRecord.BillboardsUrl);
                // An empty or unsigned master record skips only that build; the load goes on with
                // the other builds.
                if (String.IsNullOrEmpty(xml))
                {
                    Logger.Instance.Error("Empty billboard master record: " + build.UpdateRecord.BillboardsUrl);
                    continue;
                }

                if (!ApplicationController.ValidateSignature(xml, "Billboard_Master"))
                {
                    Logger.Instance.Error("BillboardManager.LoadBillboards failed on Billboard_Master signature, xml = " + xml);
                    continue;
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNamespaceManager namespaceManager = XmlUtility.CreateXmlNamespaceManager(doc);
                XmlNodeList billboards = doc.SelectNodes("/Billboard_Master/billboards/Billboard_Info", namespaceManager);
                if (null == billboards)
                {
                    continue;
                }

                foreach (XmlNode entry in billboards)
                {
                    // Cancellation is checked once per entry; setting e.Cancel marks the completed
                    // run as cancelled.
                    if (((BackgroundWorker)sender).CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Each entry is parsed before the language check, so entries in other
                    // languages are still created and then dropped.
                    Billboard billboard = Billboard.CreateFromXml(build, entry, namespaceManager);

                    // Only download billboards matching the current language
                    if (billboard.Language != language)
                    {
                        continue;
                    }

                    if (!DownloadBillboard(billboard))
                    {
                        Logger.Instance.Info("Billboard download failed for " + billboard.ZipUrl);
                    }
                    else
                    {
                        // Because multiple threads can access the collection within ApplicationController.ExecutionRequest.Builds[].BuildUpdateRecords[].Billboards, lock it here:
                        lock (build.UpdateRecord.BillboardSyncRoot)
                        {
                            // Only add a billboard if the images are loaded properly.
                            build.UpdateRecord.Billboards.Add(billboard);
                        }

                        // Notify anyone expecting an billboard from each update data record
                        ApplicationController.Instance.NotifyBillboardLoaded(billboard);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the downloaded zip into the billboard's folder, checks the file's hash against
        /// the billboard's signature, and deletes the file if they do not match; otherwise it
        /// unzips the file into the same folder. Returns false when the download is null, when
        /// writing fails, or when the hash does not match.
        /// </summary>
        private static bool DownloadBillboard(Billboard billboard)
        {
            Logger.Instance.Info("Billboard download url = " + billboard.ZipUrl);
            byte[] data = ApplicationController.DownloadZipfile(billboard.ZipUrl);
            if (null == data)
            {
                Logger.Instance.Error(billboard.ZipUrl + " returned a null byte array");
                return false;
            }

            // CreateDirectory succeeds when the folder already exists; any IO error here is logged
            // and this billboard is skipped.
            try
            {
                // Ensure the directory exists
                Directory.CreateDirectory(billboard.DownloadFolder);

                // Write the bytes to the file
                Logger.Instance.Info("Set zip file path = " + billboard.DownloadZipPath);
                File.WriteAllBytes(billboard.DownloadZipPath, data);
            }

            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
                return false;
            }

            // The hash is computed over the file as it is read back from disk.
            if (!SignatureUtility.ValidateFileHash(File.ReadAllBytes(billboard.DownloadZipPath), billboard.Signature))
            {
                Logger.Instance.Error("Billboard file failed signature validation: " + billboard.DownloadZipPath + ", hash = " + billboard.Signature);
                FileSystemHelper.DeleteFile(billboard.DownloadZipPath);
                return false;
            }

            Logger.Instance.Info("Unzip file " + billboard.DownloadZipPath + " to " + billboard.DownloadFolder);
            FileSystemHelper.Unzip(billboard.DownloadZipPath, billboard.DownloadFolder);
            return true;
        }
    }


}
