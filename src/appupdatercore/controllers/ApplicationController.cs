/*
 * Runs one pass of the updater as a process-wide singleton. Initialize stores the settings and
 * command line, and Start then builds the execution request, checks the OS and .NET prerequisites,
 * sets up the proxy and dispatches on the requested function. Interactive runs walk a state
 * machine: each worker runs asynchronously, and its completion goes through UpdateAction into
 * OnActionAccepted, which either shows the next state on the form or starts the next worker, from
 * checking through downloading to installing. The current state, the current worker and the last
 * worker result are shared fields that this loop reads and rewrites. Most exits go through
 * ExitApplication, which can replace the exit code with a run-again code, tears down shared
 * resources and ends the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using appupdatercommon.models;
using appupdatercommon.utilities;
using appupdatercommon.utilities.encryption;
using appupdatercore.applicationworkers;
using appupdatercore.interfaces;
using appupdatercore.models;
using appupdatercore.utility;
using appupdatercore.utility.encryption;
using appupdatercore.Win32;
using appupdaterrules8;


namespace appupdatercore.controllers
{
    /// <summary>
    /// Singleton controller. Its constructor is private, so the only instance is the one Initialize
    /// creates, and Instance stays null until Initialize has run.
    /// </summary>
    public class ApplicationController
    {
        /// <summary>
        /// Volatile so that a thread reading Instance sees the object that Initialize published
        /// under the lock.
        /// </summary>
        private static volatile ApplicationController _instance;
        private static readonly object _syncRoot = new object();
        /// <summary>
        /// Named lock keyed by download file name. CheckApplicationMutex uses it to detect a second
        /// process downloading the same file.
        /// </summary>
        readonly NamedMutex _applicationDownloadMutex = new NamedMutex();
        /// <summary>
        /// The view state the form currently shows, and the state whose completion OnActionAccepted
        /// handles next.
        /// </summary>
        ApplicationStates _state;
        IMainForm _mainForm;
        /// <summary>
        /// The one worker tracked at a time. DisposeApplicationWorker releases it and clears the
        /// field, both on completion and on exit.
        /// </summary>
        IApplicationWorker _applicationWorker;
        /// <summary>
        /// Last result reported by an asynchronous worker, or null. A non-null value steers
        /// OnActionAccepted to failure or special-case states and supplies the exit code on Cancel
        /// or Exit.
        /// </summary>
        ApplicationWorkerResult _applicationWorkerResult;
        /// <summary>
        /// Passed by ExitApplication(int) to decide whether a run-again request may replace the
        /// exit code. Starts as true; the Finished and NoUpdateAvailable paths change it.
        /// </summary>
        bool _shouldRunAgainIfInstructed = true;

        /// <summary>
        /// The defaults are set explicitly here. Settings and CommandLineManager are left for
        /// Initialize to fill in.
        /// </summary>
        private ApplicationController()
        {
            WorkerException = null;
            LaunchWindowsUpdate = false;
            CancelIsAccept = false;
            DownloadUtility = new DownloadUtility();
        }

        #region Static Members

        /// <summary>
        /// Win32 call that OnActionAccepted's caller RunUIObeyingPrompts uses to attach the form to
        /// a parent process window when running modal.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowLong( HandleRef hWnd, int nIndex, int dwNewLong );

        #endregion

        #region Public Properties

        /// <summary>
        /// Shared by the static download helpers, which copy the default-proxy credentials into it
        /// before every request. ProxySetup sets its proxy mode.
        /// </summary>
        public DownloadUtility DownloadUtility { get; private set; }
        public static ApplicationController Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// Chosen by DetermineLaunchContext from the command-line options during Start.
        /// </summary>
        public LaunchContext LaunchContext { get; set; }
        public ISettings Settings { get; private set; }
        /// <summary>
        /// Built in Start or ValidateInfrastructure. Most other methods read it, so they must not
        /// run before one of those two.
        /// </summary>
        public ExecutionRequest ExecutionRequest { get; private set; }
        public CommandLineManager CommandLineManager { get; private set; }
        public Exception WorkerException { get; private set; }
        /// <summary>
        /// Set only when EnforceDependencies finds at least one missing prerequisite, in the order
        /// the checks ran.
        /// </summary>
        public MeldanixExitCode[] DependencyFailures { get; private set; }
        /// <summary>
        /// Read by ValidateSignature. It must be assigned before any signature is checked.
        /// </summary>
        public string PublicKey { get; internal set; }
        public bool InstallationSuccess { get; internal set; }
        public string ProxyServerName { get; internal set; }
        public bool LaunchWindowsUpdate { get; set; }
        public delegate void DownloadStatusChangedEventHandler( DownloadStatusInfo status );

        /// <summary>
        /// Raised through SetDownloadStatusInfo, which hands the status to ThreadingUtility instead
        /// of invoking the handlers directly.
        /// </summary>
        public event DownloadStatusChangedEventHandler DownloadStatusChanged;
        public delegate void BillboardLoadedEventHandler( Billboard billboard );

        /// <summary>
        /// Raised through NotifyBillboardLoaded in the same way as download status.
        /// </summary>
        public event BillboardLoadedEventHandler BillboardLoaded;

        internal IEncryptionKeyProvider AesDecryptionKey { get; private set; }
        internal IDecryptor AesDecryptor { get; private set; }

        /// <summary>
        /// One-shot switch. The next UpdateAction turns a Cancel into an Accept and then clears the
        /// flag whatever the action was.
        /// </summary>
        public bool CancelIsAccept { get; set; }

        /// <summary>
        /// Copied into DownloadUtility by UpdateDownloadUtilityProxyCredentials before each static
        /// download, so a change here applies to the next request.
        /// </summary>
        public string UsernameForDefaultProxy { get; set; }
        public string PasswordForDefaultProxy { get; set; }

        #endregion

        #region Static Methods

        /// <summary>
        /// Creates a fresh controller and publishes it under the lock. Calling it again replaces
        /// the instance, and the earlier one's state is no longer reachable through Instance.
        /// </summary>
        public static void Initialize( ISettings settings, CommandLineManager cm )
        {
            lock (_syncRoot)
            {
                ApplicationController ac = new ApplicationController();
                ac.Settings = settings;
                ac.CommandLineManager = cm;
                _instance = ac;
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Sets up the decryptor only once. If a decryptor already exists the call returns at once;
        /// if the key provider yields no key, both properties are cleared so a later call tries
        /// again.
        /// </summary>
        public void InitializeDecryptor()
        {
            if (null != AesDecryptor)
            {
                return;
            }
            AesDecryptionKey = new FileBackedKeyProvider( null );
            // Without a key a decryptor would be useless, so callers must treat a null
            // AesDecryptor as "no decryption available".
            if (null == AesDecryptionKey.Key)
            {
                AesDecryptionKey = null;
                AesDecryptor = null;
                return;
            }
            AesDecryptor = new Rijndael256();
        }


        /// <summary>
        /// Validation-only entry point. It runs the validation worker on the calling thread and
        /// ends the process with the worker's exit code, so it never returns.
        /// </summary>
        public void ValidateInfrastructure( IMainForm mainForm )
        {
            _mainForm = mainForm;
            ExecutionRequest = ExecutionRequest.CreateForValidation( CommandLineManager );
            ApplicationWorkerResult result = ApplicationWorkerRunSynchronously( new ValidateInfrastructureApplicationWorker() );
            Environment.Exit( (int)result.ExitCode );
        }

        /// <summary>
        /// Main entry point. The order matters: the execution request must exist first because
        /// every later step reads it. The duplicate-instance and dependency checks may end the
        /// process before the proxy, view options and launch context are set up for the chosen
        /// function.
        /// </summary>
        public void Start( string[] args, IMainForm mainForm )
        {
            _mainForm = mainForm;
            // The form's language is passed in so the request is built for the UI language.
            ExecutionRequest = ExecutionRequest.Create( CommandLineManager, mainForm.GetLanguage( true ) );

            if (ExecutionRequest.MultipleInstanceCheck)
            {
                AssertNoDuplicateInstancesExecuting();
            }
            Logger.Instance.Debug( "Enforcing Dependencies" );
            // May show the Windows Update screen and exit, so nothing after this runs on a machine
            // that fails the prerequisite checks.
            EnforceDependencies();
            Logger.Instance.Debug( "Setting up ProxySetup" );
            ProxySetup();//Set up DownloadUtility's proxy server information according to user's setting.(1.Direct connection 2.Use default proxy setting(system seting) 3.Use user specified proxy settings )
            Logger.Instance.Debug( "Setting up ProcessExtendedViewOptions" );
            // Reads the custom title option from the request and hands it to the form.
            ProcessExtendedViewOptions();
            Logger.Instance.Info( "Determining launch context" );
            DetermineLaunchContext();
            try
            {
                switch (ExecutionRequest.Function)
                {
                case ExecutionRequest.PrimaryFunction.CheckForUpdates:        // -console
                    Logger.Instance.Debug( "Calling RunCommandLineCheckForUpdatesOnly" );
                    RunCommandLineCheckForUpdatesOnly();
                    break;
                case ExecutionRequest.PrimaryFunction.DownloadAndInstall:     // -auto or -auto-check
                    RunUIObeyingPrompts( RunType.Check );
                    break;
                case ExecutionRequest.PrimaryFunction.UpdateInstalledApplications:  // -auto-select or -auto-select-all
                    RunUIObeyingPrompts( RunType.Select );
                    break;
                case ExecutionRequest.PrimaryFunction.CrashSoUpdate:          // -crashsoupdate
                    // Checks synchronously first, so the UI only appears when an update or urgent
                    // update is found. Any other outcome, including a rule failure code, ends the
                    // process with that code.
                    ApplicationWorkerResult checkResult = ExecuteCheckForUpdates();
                    if (checkResult.ExitCode == MeldanixExitCode.UpdateFound || checkResult.ExitCode == MeldanixExitCode.UrgentUpdateFound)
                    {
                        RunUIObeyingPrompts( RunType.Check );
                    }
                    else
                    {
                        ExitApplication( (int)checkResult.ExitCode );
                    }
                    break;
                case ExecutionRequest.PrimaryFunction.AULauncherUACCallback:  // -auluac (svcfor)
                    RunAULauncherUACCallback();
                    // ExitApplication never returns, so this break is not reached.
                    ExitApplication( (int)MeldanixExitCode.RunAgain );             // changed this to run again when it is done
                    break;
                case ExecutionRequest.PrimaryFunction.DebugUI:                // -debugui
                    // The debugui option's argument names the view state to show; RunDebugUI
                    // parses it.
                    CommandLineOption debugUIType = CommandLineManager.GetGivenOptionFromString( "debugui" );
                    RunDebugUI( debugUIType );
                    break;
                }
            }
            catch (CommandLineException ex)
            {
                Logger.Instance.Error( ex.ToString() );
                ExitApplication( (int)MeldanixExitCode.InvalidCommandType );
            }
            catch (Exception ex)
            {
                // Other failures are logged. Only DebugUI runs exit here; every other run returns
                // from Start after the optional message box.
                Logger.Instance.Error( "Run error: " + ex );
                // This is here for testing in silent lauch context, where launch parameters place burden
                // on our code to show dependency missing UI
                if (ExecutionRequest.Function == ExecutionRequest.PrimaryFunction.DebugUI)
                {
                    ExitApplication( (int)MeldanixExitCode.UnhandledGeneralException );
                }
                else if (Process.GetCurrentProcess().SessionId != 0)
                {
                    MessageBox.Show( ex.Message );
                }
            }
        }

        /// <summary>
        /// Handles the elevated callback. It first installs any certificates from the named group
        /// into the machine store, then launches the given launcher only if its file signature
        /// verifies and its certificate is already in that store.
        /// </summary>
        private void RunAULauncherUACCallback()
        {
            if (!String.IsNullOrEmpty( ExecutionRequest.InstallCertGroup ))
            {
                Logger.Instance.Info( "-auluac " + "-cert-install " + ExecutionRequest.InstallCertGroup );

                var assembly = Assembly.GetExecutingAssembly();
                // Embedded resources are matched by name prefix. For example, with assembly name
                // App and group G, a resource named App.Certificates.G.root.cer is installed and
                // App.Certificates.H.root.cer is skipped.
                var resourcePrefix = assembly.GetName().Name + ".Certificates." + ExecutionRequest.InstallCertGroup + ".";
                foreach (string resourceName in assembly.GetManifestResourceNames())
                {
                    if (!resourceName.StartsWith( resourcePrefix ))
                    {
                        Logger.Instance.Info( "-cert-install skipping " + resourceName );
                        continue;
                    }
                    Logger.Instance.Info( "-cert-install installing " + resourceName );
                    X509Certificate2 cert = X509FromResource( resourceName );
                    // A resource that cannot be read or parsed yields null and is skipped; the
                    // loop carries on with the next resource.
                    if (null != cert)
                    {
                        ContentValidationUtility.InstallCertificateToStore( "PelviMex, Inc.", StoreLocation.LocalMachine, cert );
                    }
                }
            }

            Logger.Instance.Info( "-auluac " + ExecutionRequest.AULauncherPath );
            // The launcher file stays open with read-only sharing during verification and launch,
            // which stops other processes from writing to it meanwhile.
            using (FileStream fs = new FileStream( ExecutionRequest.AULauncherPath, FileMode.Open, FileAccess.Read, FileShare.Read ))
            {
                X509Certificate2 certificateOnFile = ContentValidationUtility.LoadCertificateFromSignedFile( ExecutionRequest.AULauncherPath );
                // Two gates must both pass before launching: the file's signature must verify, and
                // the signing certificate must be present in the machine store under the fixed
                // store name.
                if (!ContentValidationUtility.VerifyCertificateOnFile( ExecutionRequest.AULauncherPath ))
                {
                    Logger.Instance.Error( "-auluac certificate on AUL is not valid: " + ExecutionRequest.AULauncherPath );
                }
                else if (!ContentValidationUtility.FindCertificateInStore( "PelviMex, Inc.", StoreLocation.LocalMachine, certificateOnFile ))
                {
                    Logger.Instance.Error( "-auluac certificate on AUL is not found in the " + StoreLocation.LocalMachine + "(PelviMex, Inc.) cert store: " + ExecutionRequest.AULauncherPath );
                }
                else
                {
                    Logger.Instance.Info( "-auluac launching: " + ExecutionRequest.AULauncherPath );
                    // run the process
                    string arguments = "";
                    if (CommandLineManager.HasGivenOption( "plugin" ))
                        arguments = "/browserplugin";
                    if (CommandLineManager.HasGivenOption( "parentid" ))
                        arguments += (arguments != "" ? " " : "") + "/browserpid " + CommandLineManager.GetGivenOptionFromString( "parentid" ).Argument;
                    if (CommandLineManager.HasGivenOption( "notasks" ))
                        arguments += (arguments != "" ? " " : "") + "/noschdtasks";
                    if (CommandLineManager.HasGivenOption( "noautolaunch" ))
                        arguments += (arguments != "" ? " " : "") + "/NA";
                    if (CommandLineManager.HasGivenOption( "dontregisterrunonce" ))
                        arguments += (arguments != "" ? " " : "") + "/dontregisterrunonce";
                    if (CommandLineManager.HasGivenOption( "prompts" ))
                        arguments += (arguments != "" ? " " : "") + "/noprompts";

                    ProcessStartInfo aulaunch = new ProcessStartInfo( ExecutionRequest.AULauncherPath, arguments );
                    // With shell execute turned off, the launcher path is started directly as an
                    // executable.
                    aulaunch.UseShellExecute = false;

                    Process launched = new Process { StartInfo = aulaunch, EnableRaisingEvents = false }; //process will exit immediately
                    // The launched process is not awaited. Only the Start result is logged, and
                    // the caller then exits with the run-again code.
                    bool success = launched.Start();
                    Logger.Instance.Info( "-auluac launched(" + success + ")" );
                }
            }
        }

        /// <summary>
        /// Reads a whole embedded resource into a certificate. A missing resource or any failure to
        /// parse is logged and returns null instead of throwing.
        /// </summary>
        private static X509Certificate2 X509FromResource( string resource )
        {
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( resource );
                if (null == stream)
                {
                    Logger.Instance.Error( "Manifest resource stream was null for " + resource );
                    return null;
                }
                using (BinaryReader reader = new BinaryReader( stream ))
                {
                    // Reads the full stream length in one call, so the whole resource must fit in
                    // memory.
                    return new X509Certificate2( reader.ReadBytes( (int)reader.BaseStream.Length ) );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error( "Failed to import resource(" + resource + ") as X509: " + ex );
                return null;
            }
        }

        /// <summary>
        /// Runs the update check on the calling thread. A non-null worker result is passed through
        /// unchanged. Otherwise the outcome comes from the request, in this priority: the first
        /// failing rule's code, then no update if no builds are ready to download, then urgent or
        /// ordinary update found.
        /// </summary>
        private ApplicationWorkerResult ExecuteCheckForUpdates()
        {
            Logger.Instance.Debug( "Inside ExecuteCheckForUpdates()" );
            ApplicationWorkerResult workerResult = ApplicationWorkerRunSynchronously( new CheckForUpdatesApplicationWorker() );
            if (workerResult != null)
            {
                return workerResult;
            }
            // A code of zero means no rule failed.
            MeldanixExitCode firstFailureCode = ExecutionRequest.GetFirstRuleFailureCode();
            if (firstFailureCode != 0)
            {
                workerResult = new ApplicationWorkerResult( firstFailureCode );
            }
            else if (ExecutionRequest.GetBuildUpdatesReadyToDownloadCount() <= 0)
            {
                workerResult = new ApplicationWorkerResult( MeldanixExitCode.UpdateNotFound );
            }
            else
            {
                // For example, with no rule failures, two builds ready and one of them urgent, the
                // result is UrgentUpdateFound.
                workerResult = ExecutionRequest.HasUrgentUpdate() ? new ApplicationWorkerResult( MeldanixExitCode.UrgentUpdateFound ) : new ApplicationWorkerResult( MeldanixExitCode.UpdateFound );
            }
            return workerResult;
        }

        /// <summary>
        /// Console-only check. It logs the code alongside the argument that requested it, then ends
        /// the process with that code.
        /// </summary>
        private void RunCommandLineCheckForUpdatesOnly()
        {
            ApplicationWorkerResult workerResult = ExecuteCheckForUpdates();
            Logger.Instance.Info( "Exit code for command line '" + ExecutionRequest.PrimaryFunctionCommandLineArgument + "' = " + workerResult.ExitCode );
            ExitApplication( (int)workerResult.ExitCode );
        }

        /// <summary>
        /// Landing screen choices for RunUIObeyingPrompts. Start uses Select and Check;
        /// EnforceDependencies uses WindowsUpdate.
        /// </summary>
        private enum RunType
        {
            Select, Check, WindowsUpdate
        }

        /// <summary>
        /// Picks the first view state, starts the check at once if no prompt is wanted, and then
        /// blocks in the Windows Forms message loop until the application exits.
        /// </summary>
        private void RunUIObeyingPrompts( RunType run )
        {
            if (ExecutionRequest.VisibleUI)
            {
                // A visible UI hides the tray icon. A background run shows the tray icon and sets
                // up the form for non-UI use instead.
                _mainForm.ShowTrayIcon( false );
            }
            else
            {
                _mainForm.ShowTrayIcon( true );
                _mainForm.InitializeNonUI();
            }
            // load the "landing screen"
            if (run == RunType.WindowsUpdate)
            {
                _state = ApplicationStates.WindowsUpdateRecommended;
            }
            //if -auto-select or -auto-select-all for background process, skip upper dialog, enter following process.
            else if (ExecutionRequest.ShouldPrompt( Prompts.Select ))
            {
                // When the select prompt is wanted, the landing screen is either the application
                // selection list or the ready-to-check screen, depending on the run type.
                _state = run == RunType.Select ? ApplicationStates.SelectApplicationsToUpdate : ApplicationStates.ReadyToCheckForUpdates;
            }
            else
            {//CheckForUpdates -> Qualitfication Rules-> DownloadUpdates -> ReadyToInstall -> Install -> Finished
                // Without prompts, the check starts immediately. Its completion moves the state
                // machine on through OnActionAccepted.
                ApplicationWorkerStartAsync( ApplicationStates.CheckForUpdates, new CheckForUpdatesApplicationWorker() );
                _state = ApplicationStates.CheckForUpdates;
            }
            _mainForm.SetViewState( _state );
            if (ExecutionRequest.VisibleUI)
            {
                // caution, this Form may have been recreated by the call to EnforceDependencies!
                if (ExecutionRequest.RunModal)
                {
                    try
                    {
                        // to make a form modal, hook it into its parent
                        Form form = _mainForm as Form;
                        Process parent = Process.GetProcessById( ExecutionRequest.ParentId );
                        if (null != form)
                            SetWindowLong( new HandleRef( form, form.Handle ), -8, parent.MainWindowHandle.ToInt32() );
                        parent.EnableRaisingEvents = true;
                        // When the parent process ends, this updater ends too, with the
                        // user-termination code.
                        parent.Exited += ( a, b ) => { Instance.ExitApplication( (int)MeldanixExitCode.UserTermination ); };
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error( "Failed to attach to specified parent process: " + ex );
                        Instance.ExitApplication( (int)MeldanixExitCode.UserTermination );
                        return;
                    }
                }
                // When the search screen is to be hidden during an automatic check, the loop runs
                // without showing the form.
                if (Instance.ExecutionRequest.HideSearchForUpdate && _state == ApplicationStates.CheckForUpdates)
                    Application.Run();
                else
                    Application.Run( _mainForm as Form );
            }
            else
            {
                Application.Run();
            }
        }

        /// <summary>
        /// Shows any view state by name for testing. It needs at least one build in the request
        /// because it fakes a failure result and a debug update record on the first build.
        /// </summary>
        private void RunDebugUI( CommandLineOption clo )
        {
            if (0 == ExecutionRequest.Builds.Length)
            {
                throw new Exception( "Attempted to DebugUI w/o any builds in the registry" );
            }
            ApplicationStates debugState;
            try
            {
                // The state name is parsed case-insensitively, so "finished" selects Finished. An
                // unknown name is caught below and shows the exception screen instead.
                debugState = (ApplicationStates)Enum.Parse( typeof( ApplicationStates ), clo.Argument, true );
                _applicationWorkerResult = new ApplicationWorkerResult( MeldanixExitCode.UnhandledGeneralException, "DebugUI message." );
                ExecutionRequest.Builds[0].UpdateRecord = BuildUpdateRecord.CreateDebug();
                ExecutionRequest.Builds[0].SelectedForInstall = true;
            }
            catch (Exception ex)
            {
                debugState = ApplicationStates.WorkerException;
                WorkerException = ex;
            }
            // Feeds simulated progress from a pool thread so the download views have data while
            // the form runs.
            ThreadPool.QueueUserWorkItem( x =>
            {
                SetDownloadStatusInfo();
            } );
            _mainForm.ShowTrayIcon( false );        // hides it when populating from the registry.
            _state = debugState;
            _mainForm.SetViewState( debugState );
            Application.Run( _mainForm as Form );
        }

        /// <summary>
        /// Simulated progress: 101 updates from 0 to 100 of 100 bytes, 250 ms apart, about 25
        /// seconds in all, always for the first build.
        /// </summary>
        private void SetDownloadStatusInfo()
        {
            for (int i = 0; i <= 100; i++)
            {
                DownloadStatusInfo status = new DownloadStatusInfo( ExecutionRequest.Builds[0] );
                status.TotalBytesToDownload = 100;
                status.TotalBytesDownloaded = i;
                SetDownloadStatusInfo( status );
                Thread.Sleep( 250 );
            }
        }

        /***********************************************/
        static void AssertNoDuplicateInstancesExecuting()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                Process[] pros = Process.GetProcesses();
                foreach (Process process in pros)
                {
                    if (process.ProcessName != current.ProcessName)
                        continue;    // if the process we are looking at is not us or another instance, continue
                    if (process.Id != current.Id)
                    {
                        Logger.Instance.Error( "AssertNoDuplicateInstancesExecuting: AU already running (thier pid " + process.Id + ", our pid " + current.Id + ")" );
                        Environment.ExitCode = (int)MeldanixExitCode.DuplicateInstanceExit;
                        // ExitApplication ends the process, so the first duplicate found stops the
                        // scan.
                        Instance.ExitApplication( Environment.ExitCode );
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error( "AssertNoDuplicateInstancesExecuting: " + ex );
            }
        }

        /// <summary>
        /// Exits using the current run-again flag. SetShouldRunAgainIfInstructed and the Finished
        /// and NoUpdateAvailable paths change that flag.
        /// </summary>
        public void ExitApplication( int code )
        {
            ExitApplication( _shouldRunAgainIfInstructed, code );
        }

        /// <summary>
        /// Never returns. If the request asks for a run-again check and runAgainIfInstructed is
        /// true, any code becomes RunAgain. For example, UpdateNotFound with both true exits as
        /// RunAgain, and the log shows the original code too.
        /// </summary>
        public void ExitApplication( bool runAgainIfInstructed, int code )
        {
            int origcode = code;

            //The runagain flag allows us to run again if the user said they wanted to run again
            if (ExecutionRequest != null && ExecutionRequest.CheckRunAgain && runAgainIfInstructed)
                code = (int)MeldanixExitCode.RunAgain;
            // Logged at error level so the exit code is recorded whatever logging level is set.
            Logger.Instance.Error( "ExitApplication code(" + code + ")" + (origcode != code ? ", original(" + origcode + ")" : "") );

            // hide the icon.
            if (null != _mainForm)
            {
                _mainForm.ShowTrayIcon( false );
            }

            //Issue a cancel if we receive and exit command and the billboard loader is not null
            //and the thread is not equal to null.
            if (BillboardLoader.Instance != null)
                BillboardLoader.Instance.CancelAsync();

            //Dispose of the worker.
            DisposeApplicationWorker();

            //Short sleep to give threads and the event logs a chance to finish up.
            Thread.Sleep( 100 );

            //Dispose of the logger instance.
            Logger.Instance.Dispose();

            //Exit our application.
            Environment.Exit( code );
        }

        //Attempt to read the command line context status.
        private void DetermineLaunchContext()
        {
            // Primary is the default. The options are tested in priority order, plugin, then x,
            // then bart; if none is given and silent is also absent, the context becomes Normal.
            // For example, silent alone stays Primary, while x together with silent gives Silent.
            LaunchContext = LaunchContext.Primary;

            if (CommandLineManager.HasGivenOption( "plugin" ))
            {
                LaunchContext = LaunchContext.Plugin;
            }
            else if (CommandLineManager.HasGivenOption( "x" ))
            {
                LaunchContext = LaunchContext.Silent;
            }
            else if (CommandLineManager.HasGivenOption( "bart" ))
            {
                LaunchContext = LaunchContext.Bart;
            }
            else if (!CommandLineManager.HasGivenOption( "silent" ))
            {
                LaunchContext = LaunchContext.Normal;
            }
            Logger.Instance.Info( String.Format( "Launch Context set to {0}", LaunchContext ) );
        }

        //Generic Action handler.
        public void UpdateAction( ApplicationActions action )
        {
            try
            {
                Logger.Instance.Info( "UserAction(" + action + ")^ taken under ApplicationViewState(" + _state + ")" );
                if (CancelIsAccept)
                {
                    if (action == ApplicationActions.Cancel) action = ApplicationActions.Accept;
                    CancelIsAccept = false;
                }
                switch (action)
                {
                case ApplicationActions.MinimizeToTray:
                    _mainForm.MinimizeToTray();
                    return;
                case ApplicationActions.Cancel:
                case ApplicationActions.Exit:
                    if (LaunchWindowsUpdate)
                    {
                        // Runs the Windows Update command before exiting when a dependency screen
                        // requested it.
                        Process.Start( FileSystemHelper.GetWindowsUpdateCommand() );
                    }

                    // Exit code priority: a stored worker result wins and is never turned into
                    // run-again; then the Finished state exits with success or failure, honouring
                    // the run-again flag; anything else counts as the user quitting.
                    if (_applicationWorkerResult != null)
                    {
                        ExitApplication( false, (int)_applicationWorkerResult.ExitCode );
                    }
                    else if (_state == ApplicationStates.Finished)
                    {
                        ExitApplication( _shouldRunAgainIfInstructed, InstallationSuccess ? (int)MeldanixExitCode.UpdateSuccessful : (int)MeldanixExitCode.UpdateFailed );
                    }
                    else
                    {
                        ExitApplication( false, (int)MeldanixExitCode.UserTermination );    // user exit
                    }
                    break;
                case ApplicationActions.Accept:
                    // Accept is also how a finished asynchronous worker moves the state machine
                    // on, from ApplicationWorkerFinishAsync.
                    OnActionAccepted();
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error( "UpdateAction exception: " + ex );
            }
        }

        /// <summary>
        /// State machine step for Accept. It is driven both by the user pressing Accept and by
        /// ApplicationWorkerFinishAsync after a worker completes, so the branch taken depends on
        /// _state and the last worker result.
        /// </summary>
        void OnActionAccepted()
        {
            if (_applicationWorker != null && _applicationWorker.IsWorkingAsync)
                Logger.Instance.Info( "User should never be able to 'Accept' anything while the _applicationWorker is busy" );
            switch (_state)
            {
            case ApplicationStates.SelectApplicationsToUpdate:
            case ApplicationStates.ReadyToCheckForUpdates:
                ApplicationWorkerStartAsync( ApplicationStates.CheckForUpdates, new CheckForUpdatesApplicationWorker() );
                break;
            // Inside this case, a non-null result is checked for the specific codes first, invalid
            // master signature, proxy authentication and no update, and any other non-null result
            // counts as a worker failure. A null result means the check ran through and the rules
            // and build counts decide.
            case ApplicationStates.CheckForUpdates:
                if (_applicationWorkerResult != null && _applicationWorkerResult.ExitCode == MeldanixExitCode.InvalidMasterSignature)
                {
                    SetApplicationState( ApplicationStates.WindowsUpdateRecommended );
                    return;
                }
                if (_applicationWorkerResult != null && _applicationWorkerResult.ExitCode == MeldanixExitCode.Proxy407)
                {
                    SetApplicationState( ApplicationStates.ProxyAuthRequired );
                    return;
                }
                if (_applicationWorkerResult != null && _applicationWorkerResult.ExitCode == MeldanixExitCode.UpdateNotFound)
                {
                    SetApplicationState( ApplicationStates.NoUpdateAvailable );
                    return;
                }
                if (_applicationWorkerResult != null)
                {
                    SetApplicationState( ApplicationStates.WorkerFailed );
                    break;
                }
                if (ExecutionRequest.ExecuteRules && !ExecutionRequest.DidAllRulesPass())
                {
                    if (ExecutionRequest.ShouldPrompt( Prompts.Failure ))
                    {
                        SetApplicationState( ApplicationStates.RulesFailed );
                    }
                    else
                    {
                        // When the failure prompt is off, the process exits with the first failing
                        // rule's code. If no rule reports a code, the general rule-failure code is
                        // used.
                        int exitCode = (int)ExecutionRequest.GetFirstRuleFailureCode();
                        Instance.ExitApplication( exitCode == 0 ? (int)MeldanixExitCode.RuleExecutionFailure : exitCode );
                    }
                }
                else if (ExecutionRequest.GetBuildUpdatesReadyToDownloadCount() <= 0)
                {
                    SetApplicationState( ApplicationStates.NoUpdateAvailable );
                }
                else if (ExecutionRequest.ShouldPrompt( Prompts.Download ))
                {
                    SetApplicationState( ApplicationStates.ReadyToDownloadUpdates );
                }
                else
                {
                    ApplicationWorkerStartAsync( ApplicationStates.DownloadingUpdates, new DownloadUpdatesApplicationWorker() );
                }
                break;
            case ApplicationStates.ProxyAuthRequired:
                ApplicationWorkerStartAsync( ApplicationStates.CheckForUpdates, new CheckForUpdatesApplicationWorker() );
                break;
            case ApplicationStates.RulesFailed:
                // Retrying rules runs its own worker under the RetryRules state. Its completion
                // lands in the next case, which repeats the rule and download decisions without
                // the special result codes.
                ApplicationWorkerStartAsync( ApplicationStates.RetryRules, new RetryRulesApplicationWorker() );
                break;
            case ApplicationStates.RetryRules:
                if (ExecutionRequest.ExecuteRules && !ExecutionRequest.DidAllRulesPass())
                {
                    SetApplicationState( ApplicationStates.RulesFailed );
                }
                else if (ExecutionRequest.GetBuildUpdatesReadyToDownloadCount() <= 0)
                {
                    SetApplicationState( ApplicationStates.NoUpdateAvailable );
                }
                else if (ExecutionRequest.ShouldPrompt( Prompts.Download ))
                {
                    SetApplicationState( ApplicationStates.ReadyToDownloadUpdates );
                }
                else
                {
                    ApplicationWorkerStartAsync( ApplicationStates.DownloadingUpdates, new DownloadUpdatesApplicationWorker() );
                }
                break;
            case ApplicationStates.ReadyToDownloadUpdates:
                ApplicationWorkerStartAsync( ApplicationStates.DownloadingUpdates, new DownloadUpdatesApplicationWorker() );
                break;
            case ApplicationStates.DownloadingUpdates:
                if (_applicationWorkerResult != null)
                {
                    SetApplicationState( ApplicationStates.WorkerFailed );
                }
                else if (GetSuccessfulDownloadCount() <= 0)
                {
                    SetApplicationState( ApplicationStates.RetryDownloadUpdates );
                }
                else if (ExecutionRequest.ShouldPrompt( Prompts.Install ))
                {
                    SetApplicationState( ApplicationStates.ReadyToInstall );
                }
                else
                {
                    ApplicationWorkerStartAsync( ApplicationStates.InstallingUpdates, new InstallUpdatesApplicationWorker() );
                }
                break;
            case ApplicationStates.RetryDownloadUpdates:
                ApplicationWorkerStartAsync( ApplicationStates.DownloadingUpdates, new DownloadUpdatesApplicationWorker() );
                break;
            case ApplicationStates.ReadyToInstall:
                ApplicationWorkerStartAsync( ApplicationStates.InstallingUpdates, new InstallUpdatesApplicationWorker() );
                break;
            case ApplicationStates.InstallingUpdates:
                if (_applicationWorkerResult != null)
                {
                    SetApplicationState( ApplicationStates.WorkerFailed );
                }
                else if (GetFailedDownloadCount() > 0)
                {
                    SetApplicationState( ApplicationStates.RetryDownloadUpdates );
                }
                else if (ExecutionRequest.ShouldPrompt( Prompts.Finished ))
                {
                    SetApplicationState( ApplicationStates.Finished );
                }
                else
                {
                    Instance.ExitApplication( InstallationSuccess ? (int)MeldanixExitCode.UpdateSuccessful : (int)MeldanixExitCode.UpdateFailed );
                }
                break;
            case ApplicationStates.ExitApplication:
                UpdateAction( ApplicationActions.Exit );
                break;
            case ApplicationStates.WorkerFailed:
            case ApplicationStates.WorkerException:
            case ApplicationStates.WindowsUpdateRecommended:
                // Failure screens allow a requested run-again. NoUpdateAvailable below forbids it,
                // and Finished allows it only when installation failed.
                _shouldRunAgainIfInstructed = true;
                UpdateAction( ApplicationActions.Exit );
                break;
            case ApplicationStates.Finished:
                _shouldRunAgainIfInstructed = !InstallationSuccess;
                ExitApplication( _shouldRunAgainIfInstructed, InstallationSuccess ? (int)MeldanixExitCode.UpdateSuccessful : (int)MeldanixExitCode.UpdateFailed );
                break;
            case ApplicationStates.NoUpdateAvailable:
                _shouldRunAgainIfInstructed = false;
                UpdateAction( ApplicationActions.Exit );
                break;
            }
        }

        /// <summary>
        /// Shows a new view state. Without a visible UI, terminal states end the process with a
        /// matching code instead, since nothing could show them. Other states fall through and are
        /// recorded as usual.
        /// </summary>
        void SetApplicationState( ApplicationStates viewState )
        {
            if (!ExecutionRequest.VisibleUI)
            {
                switch (viewState)
                {
                case ApplicationStates.Finished:
                    Instance.ExitApplication( _shouldRunAgainIfInstructed, InstallationSuccess ? (int)MeldanixExitCode.UpdateSuccessful : (int)MeldanixExitCode.UpdateFailed );
                    break;
                case ApplicationStates.ExitApplication:
                    Instance.ExitApplication( (int)MeldanixExitCode.UserTermination );
                    break;
                case ApplicationStates.WorkerFailed:
                case ApplicationStates.WorkerException:
                    Instance.ExitApplication( (int)MeldanixExitCode.UpdateFailed );
                    break;
                case ApplicationStates.NoUpdateAvailable:
                    Instance.ExitApplication( (int)MeldanixExitCode.UpdateNotFound );
                    break;
                case ApplicationStates.WindowsUpdateRecommended:
                    Logger.Instance.Error( "Exit since UI is invisible and state is " + viewState );
                    Instance.ExitApplication( (int)MeldanixExitCode.WindowsUpdateRecommended );
                    break;
                }
            }
            // Reached only when no exit happened above, because ExitApplication does not return.
            _state = viewState;
            _mainForm.SetViewState( _state );
        }

        /// <summary>
        /// Keeps the worker in the shared field so ExitApplication can dispose of it, then runs it
        /// on the calling thread.
        /// </summary>
        ApplicationWorkerResult ApplicationWorkerRunSynchronously( IApplicationWorker applicationWorker )
        {
            _applicationWorker = applicationWorker;
            return _applicationWorker.RunSynchronously( null );
        }

        /// <summary>
        /// The state and view are set before the worker starts, so when the completion callback
        /// calls OnActionAccepted it handles the worker's own state.
        /// </summary>
        void ApplicationWorkerStartAsync( ApplicationStates asState, IApplicationWorker applicationWorker )
        {
            _state = asState;
            _applicationWorker = applicationWorker;
            _mainForm.SetViewState( _state );
            _applicationWorker.BeginAsync( null, null, ApplicationWorkerFinishAsync );
        }

        /// <summary>
        /// Completion callback. The result is kept only on normal completion. Cancellation leaves
        /// the state unchanged. An error shows the exception screen or exits, depending on the
        /// failure prompt. A normal finish disposes the worker and raises Accept to move on.
        /// </summary>
        void ApplicationWorkerFinishAsync( object sender, RunWorkerCompletedEventArgs e )
        {
            this._applicationWorkerResult = e.Cancelled || e.Error != null ? null : e.Result as ApplicationWorkerResult;
            if (e.Cancelled)
            {
                return;
            }
            if (e.Error != null)
            {
                WorkerException = e.Error;
                DisposeApplicationWorker();
                if (ExecutionRequest.ShouldPrompt( Prompts.Failure ))
                {
                    SetApplicationState( ApplicationStates.WorkerException );
                }
                else
                {
                    UpdateAction( ApplicationActions.Exit );
                }
            }
            else
            {
                DisposeApplicationWorker();
                UpdateAction( ApplicationActions.Accept );
            }
        }

        /// <summary>
        /// Safe to call more than once because the field is cleared after disposal.
        /// </summary>
        void DisposeApplicationWorker()
        {
            if (_applicationWorker != null)
            {
                _applicationWorker.Dispose();
                _applicationWorker = null;
            }
        }

        /// <summary>
        /// A service run exits straight away. An interactive run asks for confirmation first,
        /// laying the dialog out right to left for RTL languages.
        /// </summary>
        public void UserRequestExit()
        {
            if (ExecutionRequest.RunAsService)
            {
                UpdateAction( ApplicationActions.Exit );
                return;
            }
            DialogResult dr = MessageBox.Show( StringsManager.Instance.Value( "are.you.sure" ), StringsManager.Instance.Value( "button.quit" ), MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, CustomerFileSupport.IsRTLLanguage ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0 );
            if (dr == DialogResult.Yes)
            {
                UpdateAction( ApplicationActions.Exit );
            }
        }

        /// <summary>
        /// Checks whether the ApplicationMutex for the application exists, if so then return error
        /// and exit, otherwise create a mutex for the application and continues.
        /// </summary>
        public void CheckApplicationMutex( string downloadFileName, string localizedAppName )
        {
            Logger.Instance.Info( "Check for duplicate file: " + downloadFileName + ", App Name = " + localizedAppName);
            // Lock succeeding means no other holder exists for this file name, so work continues.
            // Otherwise the user is told, when a visible non-service UI exists, and the process
            // exits with the duplicate-download code.
            if (_applicationDownloadMutex.Lock( downloadFileName ))
            {
                return;  // continue my work
            }
            // Show an error dialog to inform user.
            Logger.Instance.Error( "Duplication detected: " + downloadFileName + ", App Name = " + localizedAppName );
            string message_template = StringsManager.Instance.Value( "duplicate.download.message" );
            string caption = StringsManager.Instance.Value( "duplicate.download.caption" );
            // The localized template gets the file name as its first placeholder.
            string message = string.Format( message_template, downloadFileName );
            if (ExecutionRequest.VisibleUI && !ExecutionRequest.RunAsService)
                MessageBox.Show( message, caption );
            Environment.ExitCode = (int)MeldanixExitCode.InstanceWithDuplicateDownload;
            Instance.ExitApplication( Environment.ExitCode );
        }

        #endregion

        /// <summary>
        /// Checks an XML signature against the controller's public key, so Initialize must have run
        /// and PublicKey must be set. The error text is logged only when validation fails and gives
        /// one.
        /// </summary>
        public static bool ValidateSignature( string xml, string tag )
        {
            string errorMessage;
            bool valid = SignatureUtility.ValidateSignatureFromXml( xml, tag, Instance.PublicKey, "hash","false", out errorMessage );
            if (!valid && errorMessage != null)
            {
                Logger.Instance.Error( "Signature validation failed: " + errorMessage );
            }
            return valid;
        }

        /// <summary>
        /// Convenience overload that discards the exception and keeps only the null-on-failure
        /// result.
        /// </summary>
        public static string DownloadText(string url)
        {
            Exception exception;
            return DownloadText( url, out exception );
        }

        /// <summary>
        /// Copies the current proxy credentials in, then downloads. A download error reported
        /// through the callback is logged, handed back through the out parameter, and turns the
        /// result into null.
        /// </summary>
        public static string DownloadText( string url, out Exception exception )
        {
            UpdateDownloadUtilityProxyCredentials();
            Exception innerException = null;
            string text = Instance.DownloadUtility.DownloadText( url, e => innerException = e, true, 0, 0 );
            exception = innerException;
            if (exception != null)
            {
                Logger.Instance.Error( "URL: " + url + ", Download exception thrown: " + exception );
                return null;
            }
            return text;
        }
        /// <summary>
        /// Same pattern as DownloadText, but reads the response body as bytes through GetZipFile.
        /// Null means either a reported error or a body that could not be read.
        /// </summary>
        public static byte[] DownloadZipfile( string url)
        {
            UpdateDownloadUtilityProxyCredentials();
            Exception exception = null;
            byte[] bytes = Instance.DownloadUtility.Download( url, GetZipFile, e => exception = e, true, 0, 0 );
            if (exception != null)
            {
                Logger.Instance.Error( "URL: " + url + ", Download exception thrown: " + exception );
                return null;
            }
            return bytes;
        }
        /// <summary>
        /// Reads a response body into memory. A negative content length means the server sent no
        /// length, so the stream is copied to its end. Otherwise exactly that many bytes are
        /// requested. Any exception is logged and gives null.
        /// </summary>
        static byte[] GetZipFile( HttpWebResponse response )
        {
            byte[] returnValue = null;
            try
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        Logger.Instance.Error( "Stream was null" );
                        return null;
                    }
                    if (response.ContentLength < 0)
                    {
                        // No length given: the body runs to the end of the stream
                        MemoryStream memory = new MemoryStream();
                        responseStream.CopyTo( memory );
                        return memory.ToArray();
                    }
                    using (BinaryReader reader = new BinaryReader( responseStream ))
                    {
                        returnValue = reader.ReadBytes( (int)response.ContentLength );
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error( ex.ToString() );
            }
            return returnValue;
        }

        /// <summary>
        /// Download helpers call this first so credentials set on the controller after ProxySetup
        /// still reach the download utility.
        /// </summary>
        static void UpdateDownloadUtilityProxyCredentials()
        {
            Instance.DownloadUtility.UsernameForDefaultProxy = Instance.UsernameForDefaultProxy;
            Instance.DownloadUtility.PasswordForDefaultProxy = Instance.PasswordForDefaultProxy;
        }

        public string GetLanguage( bool emptyIfEnglish )
        {
            return _mainForm.GetLanguage( emptyIfEnglish );
        }

        /// <summary>
        /// Text for the failure screens: null when there is no worker result, otherwise the
        /// result's message, or the exit code's name if the message is empty.
        /// </summary>
        public string CurrentErrorMessage
        {
            get
            {
                if (_applicationWorkerResult == null)
                {
                    return null;
                }
                if (!String.IsNullOrEmpty( _applicationWorkerResult.Message ))
                {
                    return _applicationWorkerResult.Message;
                }
                return _applicationWorkerResult.ExitCode.ToString();
            }
        }

        internal void SetDownloadStatusInfo( DownloadStatusInfo status )
        {
            // The handler list is copied to a local so that an unsubscribe between the null check
            // and the call cannot leave a null delegate.
            DownloadStatusChangedEventHandler copy = DownloadStatusChanged;
            if (null != copy )
                ThreadingUtility.FireEventOnCallerThread( copy, new object[] { status }, false );
        }

        internal void SetShouldRunAgainIfInstructed( bool shouldRunAgainIfInstructed )
        {
            _shouldRunAgainIfInstructed = shouldRunAgainIfInstructed;
        }

        /// <summary>
        /// Counts selected builds with an update record that is not ready to install. Unselected
        /// builds and builds without a record count as neither failed nor successful.
        /// </summary>
        int GetFailedDownloadCount()
        {
            int count = 0;
            foreach (BuildIdentifier build in ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && !build.UpdateRecord.ReadyToInstall)
                {
                    count++;
                }
            }
            return count;

        }

        /// <summary>
        /// Counterpart of the failed count. For example, three selected builds with records, two of
        /// them ready, give 2 here and 1 there.
        /// </summary>
        int GetSuccessfulDownloadCount()
        {
            int count = 0;
            foreach (BuildIdentifier build in ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && build.UpdateRecord.ReadyToInstall)
                {
                    count++;
                }
            }
            return count;
        }

        #region Default Billboard

        internal void NotifyBillboardLoaded( Billboard billboard )
        {
            BillboardLoadedEventHandler copy = BillboardLoaded;
            if (copy != null)
                ThreadingUtility.FireEventOnCallerThread( copy, new object[] { billboard }, false );
        }

        /// <summary>
        /// Prefers the page for the form's language and falls back to English when that file is
        /// missing. The English path is returned without checking that it exists.
        /// </summary>
        public string GetDefaultBillboardPath()
        {
            string result = GetDefaultBillboardPath( GetLanguage( false ) );
            if (!File.Exists( result ))
                result = GetDefaultBillboardPath( "en" );
            Logger.Instance.Info( "Default Billboard path = " + result );
            return result;
        }

        string GetDefaultBillboardPath( string language )
        {
            return String.Format( "{0}\\boards\\updater_local_{1}.html", Application.StartupPath, language );
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Configures the download utility and the process-wide default web proxy from the
        /// request's proxy settings. System settings win over a direct connection, and a specified
        /// server is used otherwise.
        /// </summary>
        private void ProxySetup()
        {
            if (SystemInformation.BootMode == BootMode.FailSafe)
            {
                // No setting is required in fail-safe mode.
                // If you call system's function to change proxy settings, it will launch Internet Explorer.
                return;
            }
            if (ExecutionRequest.ProxySettings == null)
            {
                ExecutionRequest.GetProxySettingsFromCui();
            }
            // Cleared first so that an exception while building a specified proxy leaves no proxy
            // rather than an old one.
            DownloadUtility.Proxy = null;
            if (ExecutionRequest.GetProxySettingBool( "UseSystemSettings", false ))
            {
                // The system proxy also becomes the global default, so other web requests in the
                // process use the same settings.
                DownloadUtility.ProxySetting = ProxySettings.Default;
                /*
                 * API provided to retrieve user's proxy setting for callers that use
                 * WebClient.DownloadFile(), but this API doesn't work if use standalone class.
                 */
                WebRequest.DefaultWebProxy = DownloadUtility.Proxy = WebRequest.GetSystemWebProxy();
                return;
            }
            if (ExecutionRequest.GetProxySettingBool( "DirectConnection", false ))
            {
                DownloadUtility.ProxySetting = ProxySettings.NoProxy;
                WebRequest.DefaultWebProxy = DownloadUtility.Proxy = null;
            }
            else
            {
                DownloadUtility.ProxySetting = ProxySettings.SpecifiedProxy;
                try
                {
                    string server = ExecutionRequest.GetProxySetting( "Server", "" );
                    int port = ExecutionRequest.GetProxySettingInt32( "Port", 0 );
                    string username = ExecutionRequest.GetProxySetting( "Username", "" );
                    // The password is decrypted only when an encrypted value is stored; an empty
                    // value gives an empty password.
                    string password = String.IsNullOrEmpty( ExecutionRequest.GetProxySetting( "EncryptedPassword", "" ) ) ? "" : ContentEncryptionUtility.DecodeDecrypt( ExecutionRequest.GetProxySetting( "EncryptedPassword", "" ) );
                    /*
                     * API provided to retrieve user's proxy setting for callers that use
                     * WebClient.DownloadFile(), but this API doesn't work if use standalone class.
                     */
                    IWebProxy wp = new WebProxy( server, port );
                    // Credentials are attached only when a username is set; without one the proxy
                    // is used anonymously.
                    if (!String.IsNullOrEmpty( username ))
                    {
                        wp.Credentials = new NetworkCredential( username, password );
                    }
                    WebRequest.DefaultWebProxy = DownloadUtility.Proxy = wp;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error( "Error setting proxy settings: " + ex );
                }
            }
        }

        /// <summary>
        /// Only the custom title is forwarded to the form, and only when it is non-empty.
        /// </summary>
        private void ProcessExtendedViewOptions()
        {
            // Load Custom Title from registry
            string customTitle = ExecutionRequest.GetViewOption( "title", null );
            if (!String.IsNullOrEmpty( customTitle ))
            {
                _mainForm.SetExtendedViewOption( "title", customTitle );
            }
        }

        /// <summary>
        /// Collects missing prerequisites. In DebugUI the first failure exits at once. Otherwise,
        /// if any check fails, the Windows Update screen is shown until its message loop ends, and
        /// the process then exits with the first recorded failure code.
        /// </summary>
        private void EnforceDependencies()
        {
            // If any dependency fails then the checkers will launch the appropriate text updater and then exit our application.
            List<MeldanixExitCode> deps = new List<MeldanixExitCode>();
            if (!IsGreaterThanXPSp3())
            {
                Logger.Instance.Error( "EnforceXPSP3 did not pass" );
                if (ExecutionRequest.Function == ExecutionRequest.PrimaryFunction.DebugUI)
                {
                    ExitApplication( (int)MeldanixExitCode.OSisXPandSp3Missing );
                }
                else
                {
                    deps.Add( MeldanixExitCode.OSisXPandSp3Missing );
                }
            }
            // The .NET check can be switched off with this setting; it is on when the setting is
            // absent.
            if (SettingsManager.Instance.ValueAsBool( "check.dot.net.dependency", true ))
            {
                if (!IsDotNet35Sp1Installed())
                {
                    Logger.Instance.Error( "EnforceDotNet35SP1 did not pass" );
                    if (ExecutionRequest.Function == ExecutionRequest.PrimaryFunction.DebugUI)
                    {
                        ExitApplication( (int)MeldanixExitCode.DotNet35Sp1Missing );
                    }
                    else
                    {
                        deps.Add( MeldanixExitCode.DotNet35Sp1Missing );
                    }
                }
            }
            if (deps.Count > 0)
            {
                DependencyFailures = deps.ToArray();
                // Blocks in the message loop, so the exit below runs only after that UI closes.
                RunUIObeyingPrompts( RunType.WindowsUpdate );
                ExitApplication( (int)deps[0] );
            }
        }

        /// <summary>
        /// Determines whether this system's OS version is at least XP Sp3.
        /// </summary>
        /// <returns><c>true</c> if this system's OS version is at least XP Sp3; otherwise, <c>false</c>.</returns>
        private static bool IsGreaterThanXPSp3()
        {
            //OS is XPSP3 or later?
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return true; // the stand-in host: Mono on Linux
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            if (Environment.OSVersion.Version.Major < 5)
            {
                return false;
            }
            if (Environment.OSVersion.Version.Major > 5)
            {
                return true;
            }
            if ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor < 1))
            {
                return false;
            }
            if ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor > 1))
            {
                return true;
            }
            // Deletes all non-digits from the service pack text, so "Service Pack 3" becomes 3. An
            // empty text cannot be parsed and fails.
            Regex isNumber = new Regex( @"\D+" );
            int servicePack;
            if (!int.TryParse( isNumber.Replace( Environment.OSVersion.ServicePack, "" ), out servicePack ))
            {
                return false;
            }
            return servicePack >= 3;
        }
      
        /// <summary>
        /// Accepts .NET 3.5 with service pack 1 or later, or the full .NET 4 profile with any
        /// service pack.
        /// </summary>
        private static bool IsDotNet35Sp1Installed()
        {
            //if 3.5 installed, then return true; else if 4.0 installed, then return true else return false;
            return IsDotNetInstalled( "v3.5", 1 ) || IsDotNetInstalled( "v4\\Full", 0 );
        }

        /// <summary>
        /// Reads the framework's setup registry key under the local machine hive. A missing or zero
        /// Install value fails. A service pack requirement of zero or less skips the SP value;
        /// otherwise SP must exist and be at least the requirement, so SP 1 meets a requirement of
        /// 1 and a missing SP does not.
        /// </summary>
        private static bool IsDotNetInstalled( string versionKey, int servicePack )
        {
            string keyRoot = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + versionKey;
            //Read if install or not
            int? keyInstalled = NativeMethods.GetHKLMRegistryValueIntNullable( keyRoot, "Install" );
            if (!keyInstalled.HasValue || keyInstalled.Value == 0)
            {
                return false;
            }
            //Read the update version
            if (servicePack <= 0)
            {
                return true;
            }
            int? keySp = NativeMethods.GetHKLMRegistryValueIntNullable( keyRoot, "SP" );
            return keySp.HasValue && !(keySp.Value < servicePack);
        }


        #endregion
    }
}
