using System.Collections.Generic;
using appupdatercore.Win32;

namespace appupdatercore.utility
{
    public class InstallInfoRegistryKeyFinder
    {
        private static string _registryBaseDir;
        
        /// <summary>
        /// Cached after the first non-empty read. An empty setting is read again on every access.
        /// </summary>
        public static string RegistryBaseDir
        { 
            get
            {
                if (string.IsNullOrEmpty(_registryBaseDir))
                {
                    _registryBaseDir = SettingsManager.Instance.Value("registry.baseDirectory");
                }

                return _registryBaseDir;
            } 
        }

        /// <summary>
        /// Assume all subkeys will exist as Registry paths both in 32-bit and 64-bit.
        /// </summary>
        /// <returns></returns>
        public static List<string> SubKeyNames()
        {
            return NativeMethods.GetHKLMSubKeyNames(RegistryBaseDir + @"\InstallInfo");
        }

        public static string GetXmlPath(string keyName)
        {
            return NativeMethods.GetHKLMRegistryValue(RegistryBaseDir + @"\InstallInfo\" + keyName, "Path");
        }

        public static string GetAppPath(string keyName)
        {
            return NativeMethods.GetHKLMRegistryValue(RegistryBaseDir + @"\InstallInfo\" + keyName, "AppPath");
        }

        /// <summary>
        /// Order is the per-key AppPath, then ProgRoot combined with ProgExe from the base key. The
        /// result is an empty string when neither is complete. For example, ProgRoot C:\App and
        /// ProgExe run.exe give C:\App\run.exe.
        /// </summary>
        public static string GetIconExtractionPath(string subkey)
        {
            // Try for a specific key name first, and return that if exists.
            var path = GetAppPath(subkey);
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Let's try the old-style locations
            string progRoot = NativeMethods.GetHKLMRegistryValue(RegistryBaseDir, "ProgRoot");
            string progExe = NativeMethods.GetHKLMRegistryValue(RegistryBaseDir, "ProgExe");

            if (!string.IsNullOrEmpty(progRoot) && !string.IsNullOrEmpty(progExe))
            {
                return System.IO.Path.Combine(progRoot, progExe);
            }

            return "";
        }
        
        /// <summary>
        /// Returns the build version out of the Registry when its major version is 6; otherwise returns the hint.
        /// </summary>
        /// <param name="hint"></param>
        /// <returns></returns>
        public static string GetBuildIDFromHint(string hint)
        {
            var prodVersion = NativeMethods.GetHKLMRegistryValue(RegistryBaseDir, "ProdVersion");
            if (string.IsNullOrEmpty(prodVersion))
            {
                return hint;
            }

            var fragments = prodVersion.Split('.');
            // Only the first dot-separated part is compared, after trimming. "6.2.1" and " 6 .0"
            // return themselves, while "16.0" returns the hint.
            if ((fragments.Length > 0) && fragments[0].Trim() == "6")
            {
                return prodVersion;
            }
            
            return hint;
        }
    }
}
