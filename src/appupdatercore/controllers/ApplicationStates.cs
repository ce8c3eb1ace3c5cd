/*
 * Updater screen and workflow states with fixed numeric values, running from initialization
 * through checking, rules, downloading and installing to finished, plus retry, failure and
 * no-update outcomes; IMainForm.SetViewState takes one of them.
 */
namespace appupdatercore.controllers
{
    public enum ApplicationStates
    {
        Initializing = 0,
        SelectApplicationsToUpdate = 1,
        ReadyToCheckForUpdates = 2,
        CheckForUpdates = 3,
        ProxyAuthRequired = 4,
        RulesFailed = 5,
        RetryRules = 6,
        ReadyToDownloadUpdates = 7,
        DownloadingUpdates = 8,
        RetryDownloadUpdates = 9,
        ReadyToInstall = 10,
        InstallingUpdates = 11,
        Finished = 12,
        ExitApplication = 13,
        WorkerFailed = 14,
        WorkerException = 15,
        NoUpdateAvailable = 16,
        WindowsUpdateRecommended = 17,
    }
}
