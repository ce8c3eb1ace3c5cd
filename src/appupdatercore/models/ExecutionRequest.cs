/*
 * Describes one run of the updater and answers questions about it. Create reads the settings first
 * and then the command line: it picks one primary function by a fixed priority of options, chooses
 * where the build list comes from, and sets the remaining flags. CreateForValidation reads only
 * the settings and leaves the function as None. _commandLine must be set before any option is
 * read, and both factories do this first. Later calls parse options on demand (prompts, view
 * options), may fill the proxy settings from a console tool, and query only builds that are
 * selected for install and have an update record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using appupdatercommon.utilities;
using appupdatercore.common;
using appupdatercore.utility;
using appupdaterrules8;

namespace appupdatercore.models
{
    /// <summary>
    /// What this run was asked to do, read from the command line and the settings.
    /// </summary>
    public class ExecutionRequest
    {
        public enum PrimaryFunction
        {
            None,
            CheckForUpdates,
            DownloadAndInstall,
            UpdateInstalledApplications,
            CrashSoUpdate,
            AULauncherUACCallback,
            DebugUI
        }

        private CommandLineManager _commandLine;
        /// <summary>
        /// Filled from -vo on the first GetViewOption call and reused after that.
        /// </summary>
        private Dictionary<string, string> _viewOptions;

        /// <summary>
        /// Builds starts as an empty array, so the build queries below return their empty results
        /// (0, true, false) when no builds are assigned, as in CreateForValidation and the -auluac
        /// path.
        /// </summary>
        private ExecutionRequest()
        {
            Builds = new BuildIdentifier[] { };
        }

        public PrimaryFunction Function { get; private set; }
        public string PrimaryFunctionCommandLineArgument { get; private set; }
        public string InstallCertGroup { get; private set; }
        public string AULauncherPath { get; private set; }
        public int ParentId { get; private set; }
        public bool MultipleInstanceCheck { get; private set; }
        public bool VisibleUI { get; private set; }
        public bool RunModal { get; private set; }
        public bool HideSearchForUpdate { get; private set; }
        public bool CheckRunAgain { get; private set; }
        public bool ExecuteRules { get; private set; }
        public bool RunAsService { get; private set; }
        public bool ShowBillboards { get; private set; }
        public bool RequirePatchCertificateCheck { get; private set; }
        public bool RequireRuleCertificateCheck { get; private set; }
        public bool ArchiveUpdates { get; private set; }
        public bool Terminate { get; private set; }
        public BuildIdentifier[] Builds { get; private set; }
        public Dictionary<string, string> ProxySettings { get; private set; }

        public static ExecutionRequest Create(CommandLineManager commandLine, string language)
        {
            ExecutionRequest request = new ExecutionRequest();
            request._commandLine = commandLine;
            request.ReadSettings();

            // Both fall back to "" so the BuildIdentifier factories get a string even when -n or
            // -p is absent.
            string name = request.Argument("n") ?? "";
            string path = request.Argument("p") ?? "";
            // The order of these branches is the priority: -c/-h beat -d/-r/-i, which beat -x,
            // then -auluac, then -debugui. Within a group the first letter tested wins, so "-h 5
            // -c 7" gives CheckForUpdates with the argument "7".
            if (request.Given("c") || request.Given("h"))
            {
                request.SetPrimary(PrimaryFunction.CheckForUpdates, request.Given("c") ? "c" : "h");
            }
            else if (request.Given("d") || request.Given("r") || request.Given("i"))
            {
                request.SetPrimary(PrimaryFunction.DownloadAndInstall, request.Given("d") ? "d" : request.Given("r") ? "r" : "i");
            }
            else if (request.Given("x"))
            {
                request.SetPrimary(PrimaryFunction.CrashSoUpdate, "x");
            }
            else if (request.Given("auluac"))
            {
                request.SetPrimary(PrimaryFunction.AULauncherUACCallback, "auluac");
                request.AULauncherPath = request.PrimaryFunctionCommandLineArgument;
                request.InstallCertGroup = request.Argument("ci");
            }
            else if (request.Given("debugui"))
            {
                request.SetPrimary(PrimaryFunction.DebugUI, "debugui");
            }
            else
            {
                // With no primary option, PrimaryFunctionCommandLineArgument stays null.
                request.Function = PrimaryFunction.UpdateInstalledApplications;
            }

            // An id from -h or -d is read as a hint ID, one from -c, -r or -i as a build ID.
            // Otherwise the installed applications for the language are loaded, except for the
            // -auluac callback, which keeps the empty list.
            string id = request.PrimaryFunctionCommandLineArgument;
            if (request.Given("h") || request.Given("d"))
            {
                request.Builds = new[] { BuildIdentifier.CreateFromHintID(id, name, path) };
            }
            else if (request.Given("c") || request.Given("r") || request.Given("i"))
            {
                request.Builds = new[] { BuildIdentifier.CreateFromBuildID(id, name, path) };
            }
            else if (request.Function != PrimaryFunction.AULauncherUACCallback)
            {
                request.Builds = InstalledApplicationManager.LoadInstalledApplications(language);
            }

            // The UI is visible only with -s and without -silent or -service.
            request.VisibleUI = request.Given("s") && !request.Given("silent") && !request.Given("service");
            request.RunAsService = request.Given("service");
            // RunModal is set by the mere presence of -parentid; if its argument is not a number,
            // ParentId falls back to 0 while RunModal stays true.
            request.RunModal = request.Given("parentid");
            int parentId;
            request.ParentId = int.TryParse(request.Argument("parentid"), out parentId) ? parentId : 0;
            request.HideSearchForUpdate = request.Given("hc");
            request.CheckRunAgain = request.Given("check-run-again");
            request.Terminate = request.Given("terminate");
            request.ArchiveUpdates = request.Given("archive");
            request.ShowBillboards = request.Given("billboard");
            // The multiple-instance check is on unless -dmic is given.
            request.MultipleInstanceCheck = !request.Given("dmic");
            // Without -proxy, ProxySettings stays null until GetProxySettingsFromCui possibly
            // fills it.
            if (request.Given("proxy"))
            {
                request.ProxySettings = ParsePairs(request.Argument("proxy"));
            }
            return request;
        }

        public static ExecutionRequest CreateForValidation(CommandLineManager commandLine)
        {
            ExecutionRequest request = new ExecutionRequest();
            request._commandLine = commandLine;
            request.ReadSettings();
            // Function is None and ExecuteRules is forced true, whatever the execute.rules setting
            // says; Builds stays empty and the other flags stay false.
            request.Function = PrimaryFunction.None;
            request.ExecuteRules = true;
            return request;
        }

        #region Command line

        private bool Given(string option)
        {
            return _commandLine.HasGivenOption(option);
        }

        private string Argument(string option)
        {
            CommandLineOption given = _commandLine.GetGivenOptionFromString(option);
            // null both when the option is absent and when it was given without an argument.
            return given == null ? null : given.Argument;
        }

        private void SetPrimary(PrimaryFunction function, string option)
        {
            Function = function;
            PrimaryFunctionCommandLineArgument = Argument(option);
        }

        private void ReadSettings()
        {
            // Each setting defaults to true when it is absent.
            ExecuteRules = SettingsManager.Instance.ValueAsBool("execute.rules", true);
            RequireRuleCertificateCheck = SettingsManager.Instance.ValueAsBool("require.rule.certificate.check", true);
            RequirePatchCertificateCheck = SettingsManager.Instance.ValueAsBool("require.patch.certificate.check", true);
        }

        /// <summary>
        /// Reads "key=value;key=value" pairs, as -proxy and -vo take them.
        /// </summary>
        private static Dictionary<string, string> ParsePairs(string text)
        {
            // Keys are case-insensitive and trimmed. A later duplicate key overwrites an earlier
            // one, and a piece without "=" gets "". Only the first "=" splits, so "Host=a=b; port
            // ;host=c" gives {Host: "c", port: ""}. Null text gives an empty dictionary.
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                pairs[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return pairs;
        }

        /// <summary>
        /// Recomputed on every call. -prompts replaces the default set with the listed names,
        /// parsed case-insensitively and ORed, and an unknown name throws CommandLineException.
        /// Otherwise -auto clears the set. -prompt adds NoUpdate in either case, so "-auto -prompt"
        /// leaves exactly NoUpdate. The result is true only when every bit of the asked prompt is
        /// in the set.
        /// </summary>
        public bool ShouldPrompt(Prompts prompt)
        {
            Prompts prompts = Prompts.Default;
            if (Given("prompts"))
            {
                prompts = 0;
                foreach (string name in Argument("prompts").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        prompts |= (Prompts)Enum.Parse(typeof(Prompts), name.Trim(), true);
                    }
                    catch (ArgumentException)
                    {
                        throw new CommandLineException("Unknown prompt: " + name);
                    }
                }
            }
            else if (Given("auto"))
            {
                prompts = 0;
            }
            if (Given("prompt"))
            {
                prompts |= Prompts.NoUpdate;
            }
            return (prompts & prompt) == prompt;
        }

        /// <summary>
        /// When -vo is absent, the cached dictionary is empty and every key gives otherwise.
        /// </summary>
        public string GetViewOption(string key, string otherwise)
        {
            if (_viewOptions == null)
            {
                _viewOptions = ParsePairs(Argument("vo"));
            }
            string value;
            return _viewOptions.TryGetValue(key, out value) ? value : otherwise;
        }

        #endregion

        #region Proxy settings

        /// <summary>
        /// Asks the updated application's console tool for its proxy settings.
        /// </summary>
        public void GetProxySettingsFromCui()
        {
            // Without a configured, existing tool, ProxySettings is left as it was.
            string tool = SettingsManager.Instance.Value("application.cui.path", "");
            if (string.IsNullOrEmpty(tool) || !System.IO.File.Exists(tool))
            {
                Logger.Instance.Info("No console tool to read the proxy settings from: " + tool);
                return;
            }
            string type = RunCui(tool, AppConstants.PROXY_TYPE_ARGS);
            // Output of "system" or "direct" (trimmed, in any case) becomes a one-flag dictionary.
            // "manual" runs the tool again and parses that output as pairs, so a failed second run
            // (null) gives an empty dictionary. Any other output, including null from a failed
            // first run, leaves ProxySettings unchanged.
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "system":
                    ProxySettings = ParsePairs("UseSystemSettings=true");
                    break;
                case "direct":
                    ProxySettings = ParsePairs("DirectConnection=true");
                    break;
                case "manual":
                    ProxySettings = ParsePairs(RunCui(tool, AppConstants.MANUAL_PROXY_SETTINGS_ARGS));
                    break;
            }
        }

        private static string RunCui(string tool, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(tool, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit, so a child that fills
                    // the redirected pipe cannot block both processes.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Console tool " + tool + " " + arguments + " failed: " + ex);
                return null;
            }
        }

        public string GetProxySetting(string key, string otherwise)
        {
            string value;
            // A null ProxySettings (no -proxy and nothing read from the tool) gives otherwise.
            return ProxySettings != null && ProxySettings.TryGetValue(key, out value) ? value : otherwise;
        }

        public bool GetProxySettingBool(string key, bool otherwise)
        {
            bool value;
            // A missing or unparseable value gives otherwise; bool.TryParse accepts "true" in any
            // case but not "1", so "UseSystemSettings=true" gives true.
            return bool.TryParse(GetProxySetting(key, null), out value) ? value : otherwise;
        }

        public int GetProxySettingInt32(string key, int otherwise)
        {
            int value;
            return int.TryParse(GetProxySetting(key, null), out value) ? value : otherwise;
        }

        #endregion

        #region Builds

        public void SetBuilds(List<BuildIdentifier> builds)
        {
            // The list is copied into a new array, so later changes to the list do not reach
            // Builds.
            Builds = builds.ToArray();
        }

        /// <summary>
        /// Lazily yields, in build order and then rule order, the rules of every build that is
        /// selected for install and has an update record.
        /// </summary>
        private IEnumerable<BuildUpdateRule> SelectedRules()
        {
            foreach (BuildIdentifier build in Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord)
                {
                    foreach (BuildUpdateRule rule in build.UpdateRecord.Rules)
                    {
                        yield return rule;
                    }
                }
            }
        }

        /// <summary>
        /// The code of the first failing rule in that order wins; 0 means no selected rule failed,
        /// including when there are no rules.
        /// </summary>
        public MeldanixExitCode GetFirstRuleFailureCode()
        {
            foreach (BuildUpdateRule rule in SelectedRules())
            {
                if (!rule.ExecutePassed)
                {
                    return (MeldanixExitCode)rule.ExecuteErrorCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// True when there are no selected rules at all.
        /// </summary>
        public bool DidAllRulesPass()
        {
            foreach (BuildUpdateRule rule in SelectedRules())
            {
                if (!rule.ExecutePassed)
                {
                    return false;
                }
            }
            return true;
        }

        public int GetBuildUpdatesReadyToDownloadCount()
        {
            int count = 0;
            foreach (BuildIdentifier build in Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord)
                {
                    count++;
                }
            }
            return count;
        }

        public bool HasUrgentUpdate()
        {
            foreach (BuildIdentifier build in Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && build.HasUrgentUpdate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the queries above, this looks at every update record of every build, selected or
        /// not, and compares names exactly and case-sensitively.
        /// </summary>
        public bool ContainsBuildUpdateWithPatchFilenameWithoutExtension(string name)
        {
            foreach (BuildIdentifier build in Builds)
            {
                foreach (BuildUpdateRecord record in build.AllUpdateRecords)
                {
                    if (record.PatchFilenameWithoutExtension == name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion
    }
}
