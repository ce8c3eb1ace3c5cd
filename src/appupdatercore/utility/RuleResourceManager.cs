/*
 * Loads settings and strings from two caller-named files for the current customer, variant and
 * language, and looks them up by key.
 */
using System.Collections.Generic;
using appupdatercore.controllers;

namespace appupdatercore.utility
{
    public class RuleResourceManager
    {
        /// <summary>
        /// This constructor is to load resources from existing local files
        /// </summary>
        public RuleResourceManager(string settingFile, string stringFile)
        {
            // The field initializers for both dictionaries run before this body, so the load can
            // fill them even though they are declared at the bottom.
            LoadCustomerInfo(settingFile, stringFile);
        }

        private void LoadCustomerInfo(string settingFile, string stringFile)
        {
            string customer = ApplicationController.Instance.Settings.MyCustomer;
            // A customer named "generic", in any letter case, is passed on as an empty customer
            // name.
            if (customer.ToLowerInvariant() == "generic") customer = "";
            string variant = ApplicationController.Instance.Settings.MyVariant;
            string language = CustomerFileSupport.GetLanguage(ApplicationController.Instance.Settings.MyLanguage, true);

            // An empty or null file name skips that load and leaves the matching dictionary empty.
            if (!string.IsNullOrEmpty(settingFile)) CustomerFileSupport.LoadSettings(settingFile, customer, variant, setting_keys);
            if(!string.IsNullOrEmpty(stringFile)) CustomerFileSupport.LoadStrings(stringFile, customer, variant, language, string_keys);
        }

        /// <summary>
        /// A missing key returns the key itself. Unlike SettingsManager, values come back without
        /// token replacement.
        /// </summary>
        public string SettingValue(string key)
        {
            string result;
            if (setting_keys.TryGetValue(key, out result))
            {
                return result;
            }
            return key;
        }

        public string StringValue(string key)
        {
            string result;
            if (string_keys.TryGetValue(key, out result))
            {
                return result;
            }
            return key;
        }
        private readonly Dictionary<string, string> setting_keys = new Dictionary<string, string>();
        private readonly Dictionary<string, string> string_keys = new Dictionary<string, string>();
    }
}
