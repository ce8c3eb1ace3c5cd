/*
 * Supplies the updater's fixed module, file and registry value names, and reads its locale and
 * build id from the overrides file only when they are first asked for. The customer, variant and
 * language are loaded together by one ReadLocale call the first time any of them is read, and are
 * then kept. The build id is loaded and cached on its own. Both loads take the same lock, so two
 * threads never read the overrides file at the same time through these members.
 */
using appupdatercore.controllers;
using appupdatercore.interfaces;
using appupdatercore.utility;

namespace appupdater
{
    /// <summary>
    /// The updater's own settings: its module and file names, and the customer, variant, language
    /// and build id read from the overrides file (a -lang option wins for the language).
    /// </summary>
    public class Settings : ISettings
    {
        /// <summary>
        /// Guards both the locale fields and _buildId.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Set only after the overrides call returns. If that call throws, the next read tries
        /// again.
        /// </summary>
        private bool _localeRead;
        private string _customer;
        private string _variant;
        private string _language;
        private string _buildId;

        public string ModuleName
        {
            get { return "appupdater"; }
        }

        public string OverrideFileName
        {
            get { return "appupdater.ovr"; }
        }

        public string ResourceExtension
        {
            get { return ".xml"; }
        }

        public string LangIDFileName
        {
            get { return "langid.txt"; }
        }

        public string RegistryInstallPath
        {
            get { return "ProgRoot"; }
        }

        public string RegistryInstallVersion
        {
            get { return "ProdVersion"; }
        }

        public string MyCustomer
        {
            get { ReadLocale(); return _customer; }
        }

        public string MyVariant
        {
            get { ReadLocale(); return _variant; }
        }

        public string MyLanguage
        {
            get
            {
                // A given -lang option is checked on every read and overrides the file's language.
                // Customer and variant still come from the file.
                if (ApplicationController.Instance.CommandLineManager.HasGivenOption("lang"))
                {
                    return ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("lang").Argument;
                }
                ReadLocale();
                return _language;
            }
        }

        public string MyBuildID
        {
            get
            {
                lock (_syncRoot)
                {
                    // The cache test is for null. A null result from the overrides file is fetched
                    // again on the next read.
                    return _buildId ?? (_buildId = CustomerFileSupport.GetApplicationVersionFromOverridesFile(OverrideFileName));
                }
            }
        }

        private void ReadLocale()
        {
            lock (_syncRoot)
            {
                if (_localeRead)
                {
                    return;
                }
                CustomerFileSupport.GetCustomerLocaleFromOverridesFile(ref _customer, ref _variant, ref _language);
                _localeRead = true;
            }
        }
    }
}
