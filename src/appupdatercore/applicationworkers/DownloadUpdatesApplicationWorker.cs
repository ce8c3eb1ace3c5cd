/*
 * Downloads the update package for each build that is selected for install and whose update record
 * is not yet ready, using one chunked downloader per build. A record is marked ready to install
 * when its download succeeds. Before any download, the worker writes metadata for the BART tool
 * and reports an UpdateDownload tracking event. Progress from the downloader goes through
 * OnProgress to the application controller. Progress with a status is limited to one update per
 * 500 ms, while null calls always go through.
 */
using System;
using System.ComponentModel;
using System.IO;
using appupdatercommon.utilities.BundleApplicationRepairTool;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.Tracking;
using appupdatercore.Tracking.Models;
using appupdatercore.utility;

namespace appupdatercore.applicationworkers
{
    internal class DownloadUpdatesApplicationWorker : ApplicationWorkerBase
    {
        private const int StatusUpdateThreshold = 500; // Number of milliseconds to allow between notification of updated status 
        /// <summary>
        /// The downloader for the build currently in progress; it is replaced under _syncRoot for
        /// each build.
        /// </summary>
        private ChunkedFileDownloader _current;
        private object _syncRoot;
        private DateTime _lastStatusUpdate;

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            _syncRoot = new object();
            // MinValue ensures that the first progress event with a status passes the time check.
            _lastStatusUpdate = DateTime.MinValue;
            ConfigureBartRunOnce();
            TrackingHelper.ReportTrackingEvent(UpdateEventType.UpdateDownload);

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                // Records that are already ReadyToInstall are skipped, so a second run does not
                // download them again.
                if (!build.SelectedForInstall || !build.HasUpdateRecord || build.UpdateRecord.ReadyToInstall)
                {
                    continue;
                }

                string rootFolder = BuildUpdateManager.GetRootDownloadFolder();
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }

                bool downloaded;
                lock (_syncRoot)
                {
                    _current = new ChunkedFileDownloader(build, ApplicationController.Instance.DownloadUtility.Proxy);
                    _current.Progress += new DownloadStatusEventHandler(OnProgress);
                }

                // A null status skips the time check, so the controller sees at once that work has
                // moved to a new build.
                OnProgress(null);
                downloaded = _current.Download();
                // Invalid chunks are only logged; whether the record becomes ready depends only on
                // the value Download returned.
                for (int i = 0; i < build.UpdateRecord.Chunks.Length; i++)
                {
                    FileChunk chunk = build.UpdateRecord.Chunks[i];
                    if (!chunk.Valid)
                    {
                        Logger.Instance.Info("DownloadUpdatesApplicationWorker chunk(" + i + ") failed validation: build(" + build.ID + ") chunk(" + chunk + ")");
                    }
                }

                if (downloaded)
                {
                    if (ApplicationController.Instance.ExecutionRequest.ArchiveUpdates)
                    {
                        BuildUpdateManager.ArchivePatch(build);
                    }

                    build.UpdateRecord.ReadyToInstall = true;
                }

                OnProgress(null);
            }

            OnProgress(null);
        }

        /// <summary>
        /// Create and persist an entity that will run the BART tool after a reboot.
        /// </summary>
        /// <remarks>This needs to be done early in execution to prepare for a system crash during install.</remarks>
        private void ConfigureBartRunOnce()
        {
            // Passing the silent option makes BART run without user interaction.
            bool runInteractive = !ApplicationController.Instance.CommandLineManager.HasGivenOption("silent");
            Logger.Instance.Info(string.Format("Configuring BART with visiblibility of '{0}'.", runInteractive));

            var manager = new BundleApplicationRepairToolManager();
            manager.WriteMetadata(runInteractive);
        }

        private void OnProgress(DownloadStatusInfo info)
        {
            // Example: if the last update was at 0 ms, an event at 200 ms is dropped, while one at
            // 600 ms passes and resets the timestamp; a null status always passes.
            if (null != info)
            {
                // If the time since the last update has been too short, then just skip this one.
                if (DateTime.Now.Subtract(_lastStatusUpdate).TotalMilliseconds < StatusUpdateThreshold)
                {
                    return;
                }
            }

            _lastStatusUpdate = DateTime.Now;
            ApplicationController.Instance.SetDownloadStatusInfo(info);
        }

    }
}
