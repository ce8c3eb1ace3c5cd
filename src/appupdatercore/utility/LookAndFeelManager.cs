/*
 * Resolves a font family from settings, preferring a language-specific entry over the general one.
 */
using appupdatercommon.utilities;
using System.Drawing;

namespace appupdatercore.utility
{
    public class LookAndFeelManager : appupdatercommon.utilities.LookAndFeelManager
    {
        /// <summary>
        /// The private constructor leaves only the static members usable.
        /// </summary>
        private LookAndFeelManager()
        {

        }

        /// <summary>
        /// For base name "Font" and language "de", the candidates are the "Font.de" setting, a
        /// comma, then the "Font" setting; with no language only "Font" is passed.
        /// </summary>
        public static FontFamily FindInstalledFontFamily(string settingsBaseName)
        {
            string language = controllers.ApplicationController.Instance.GetLanguage(true);
            string val = "";
            if (!string.IsNullOrEmpty(language))
            {
                val += SettingsManager.Instance.Value(settingsBaseName + "." + language) + ",";
            }
            val += SettingsManager.Instance.Value(settingsBaseName);
            return appupdatercommon.utilities.LookAndFeelManager.FindInstalledFontFamily(val);
        }
    }
}
