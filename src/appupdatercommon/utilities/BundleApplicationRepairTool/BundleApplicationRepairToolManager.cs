using appupdatercore.utility;

namespace appupdatercommon.utilities.BundleApplicationRepairTool
{
    /// <summary>
    /// Registers the Bundle Application Repair Tool (BART) to run once after the next reboot,
    /// so that an install interrupted by a crash is repaired.
    /// </summary>
    public class BundleApplicationRepairToolManager
    {
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunOnceValueName = "MelvaToBART";

        /// <summary>
        /// Does nothing but log when bart.tool.path is empty. Calling again overwrites the same
        /// RunOnce value.
        /// </summary>
        public void WriteMetadata(bool runInteractive)
        {
            string tool = SettingsManager.Instance.Value("bart.tool.path", "");
            if (string.IsNullOrEmpty(tool))
            {
                Logger.Instance.Error("No bart.tool.path setting, BART is not registered");
                return;
            }
            // The tool path is quoted so spaces survive, giving "<path>" /silent unless
            // runInteractive is set.
            string command = "\"" + tool + "\"" + (runInteractive ? "" : " /silent");
            // CreateSubKey opens or creates the key. Writing under HKLM needs administrative
            // rights.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RunOnceKey))
            {
                key.SetValue(RunOnceValueName, command);
            }
            Logger.Instance.Info("BART run-once entry: " + command);
        }
    }
}
