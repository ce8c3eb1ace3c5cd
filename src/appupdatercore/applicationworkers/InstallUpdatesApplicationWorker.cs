/*
 * Reports an UpdateStart tracking event, then launches the installer for each selected build whose
 * update record is ready to install. When the request asks to terminate, the installer is launched
 * with false as the second argument, and the controller is asked to exit with UpdateSuccessful or
 * UpdateFailed depending on whether the launch started. Otherwise, a failed launch marks the whole
 * run as unsuccessful, which is stored on the controller.
 */
using System.ComponentModel;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.Tracking;
using appupdatercore.Tracking.Models;
using appupdaterrules8;

namespace appupdatercore.applicationworkers
{
    internal class InstallUpdatesApplicationWorker : ApplicationWorkerBase
    {
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            TrackingHelper.ReportTrackingEvent(UpdateEventType.UpdateStart);
           
            // Be optimistic!
            bool success = true;
            // success stays true when no build qualifies, so an empty run counts as a successful
            // installation.
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.SelectedForInstall
                    || !build.HasUpdateRecord
                    || !build.UpdateRecord.ReadyToInstall)
                {
                    continue;
                }

                if (ApplicationController.Instance.ExecutionRequest.Terminate)
                {
                    bool started = BuildUpdateManager.LaunchInstallation(build, false, Doorway.InstallAddSleep);
                    ApplicationController.Instance.ExitApplication(!started, started ? (int)MeldanixExitCode.UpdateSuccessful : (int)MeldanixExitCode.UpdateFailed);
                }
                else
                {
                    if (!BuildUpdateManager.LaunchInstallation(build, true, Doorway.InstallAddSleep))
                    {
                        success = false;
                    }
                }
            }

            // How'd we do?
            ApplicationController.Instance.InstallationSuccess = success;
            // A failed installation asks the controller to run again when instructed.
            ApplicationController.Instance.SetShouldRunAgainIfInstructed(!ApplicationController.Instance.InstallationSuccess);
        }
    }
}
