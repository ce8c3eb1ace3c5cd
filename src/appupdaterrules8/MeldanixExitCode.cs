/*
 * Process exit codes for update runs. Most negative values name failures or repair and restart
 * outcomes, 0 and 1 are reserved for killed or unexpectedly ended processes, and 2 to 6 report the
 * normal results of checking, updating or user termination. The update worker returns several of
 * these in its ApplicationWorkerResult.
 */
namespace appupdaterrules8
{
    public enum MeldanixExitCode
    {
        DuplicateInstanceExit = -999,

        RESERVED_AULAUNCHER = -201,

        DotNetFailedInstall = -56,

        BartDeploymentError = -55,

        /// <summary>
        /// These two are positive although they sit among failure codes, so a positive exit code
        /// does not by itself mean a normal result.
        /// </summary>
        RemoveQuitNoQuestionsKey = 54,
        FileAccessDenied = 53,
        /// <summary>
        /// CertNotFoundToVerifyXml, EmptyPublicKeyUrl, Proxy407, InvalidPublicKeyFormat and
        /// NoInternet are the codes the update check reports when the public key cannot be
        /// obtained.
        /// </summary>
        CertNotFoundToVerifyXml = -52,
        EmptyPublicKeyUrl = -51,

        DidFixModuleCrash = -50,
        DidFixUninstallMsiIssue = -49,

        WindowsUpdateRecommended = -48,
        UpdateFailed = -47,
        Proxy407 = -46,
        CachePublicKeyChoke = -45,
        PermaFail = -44,
        CertStoreManager = -43,

        DidUpdateFromCheck = -42,

        DidFixMyBuildID = -41,

        RunAgain = -40,

        MachineNotAuthorized = -39,

        OSisXPandSp3Missing = -38,

        InvalidPublicKeyFormat = -37,
        UnhandledGeneralException = -36,

        ElevatedPermissionsNotAllowed = -35,
        RuleExecutionFailure = -34,
        RuleSigningConflict = -33,
        InvalidRuleRecordSignature = -32,
        RuleSaveFailure = -31,
        DotNet35Sp1Missing = -30,
        MissingFiles = -29,

        IPCFileUnZipFailure = -28,
        IPCFileSaveFailure = -27,
        IPCSignatureFailure = -26,
        IPCDownloadFailure = -25,

        InstanceWithDuplicateDownload = -24,

        InsufficientDiskSpace = -23,

        BillboardMasterDownloadFialure = -22,
        InvalidBillboardMasterRecordFormat = -21,
        InvalidBillboardMasterRecordSignature = -20,
        EmptyBillboardMasterRecord = -19,

        RuleDownloadFailure = -18,
        InvalidRuleMasterRecordFormat = -17,
        InvalidRuleMasterRecordSignature = -16,
        EmptyRuleMasterRecord = -15,

        IncompatibleCommands = -14,
        InvalidCommandType = -13,
        InvalidBuildId = -12,
        InvalidApplicationVersion = -11,
        InvalidApplicationRecord = -10,

        // update check failure exit codes (-1s)
        DownloadException = -9,
        InvalidDownloadPatch = -8,
        InvalidApplicationSpecificSignature = -7,
        InvalidMasterSignature = -6,
        IE7Required = -5,
        InvalidMasterRecordFormat = -4,
        EmptyMasterRecord = -3,
        MasterRecordDownloadException = -2,
        NoInternet = -1,

        // update successful exit codes (0s)
        RESERVED_FOR_KILL_PROCESS = 0,
        RESERVED_FOR_UNEXPECTED_TERMINATION = 1,
        UpdateNotFound = 2,
        UpdateFound = 3,
        UrgentUpdateFound = 4,

        UpdateSuccessful = 5,

        UserTermination = 6
    }
}
