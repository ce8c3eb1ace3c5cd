/*
 * Lazily created, process-wide store of settings loaded from "settings_" + module + ext for the
 * current customer and variant. Lookups run the stored value through TokenReplace, which reads the
 * BDID from StringsManager, so a value containing {bdid} can also create that singleton.
 */
using System.Collections.Generic;
using appupdatercore.controllers;

namespace appupdatercore.utility
{
    public class SettingsManager
    {
        #region Singleton
        
        /// <summary>
        /// The instance field is volatile so the lock-free first null check sees a fully built
        /// instance.
        /// </summary>
        private static volatile SettingsManager instance;
        private static readonly System.Object syncRoot = new System.Object();

        public static SettingsManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null) instance = new SettingsManager();
                    }
                }

                return instance;
            }
        }

        #endregion
private readonly Dictionary<string, string> keys = new Dictionary<string, string>();
private readonly string module;
private readonly string ext;

        private SettingsManager()
        {
            module = ApplicationController.Instance.Settings.ModuleName;
            ext = ApplicationController.Instance.Settings.ResourceExtension;
            LoadCustomerInfo();
        }

        private void LoadCustomerInfo()
        {
            string customer = ApplicationController.Instance.Settings.MyCustomer;
            if (customer.ToLowerInvariant() == "generic") customer = "";
            string variant = ApplicationController.Instance.Settings.MyVariant;
            CustomerFileSupport.LoadSettings("settings_" + module + ext, customer, variant, keys);
        }

        /// <summary>
        /// A missing key returns the key name itself, so callers parsing the result fall back on
        /// failed parses.
        /// </summary>
        public string Value(string key)
        {
            if (keys.ContainsKey(key))
            {
                return TokenReplace(keys[key]);
            }
            return key;
        }

        /// <summary>
        /// A missing key, "null" or any non-boolean text gives false.
        /// </summary>
        public bool ValueAsBool(string key)
        {
            bool value;
            if (bool.TryParse(Value(key), out value)) return value;
            return false;
        }

        public bool ValueAsBool(string key, bool otherwise)
        {
            bool value;
            if (bool.TryParse(Value(key), out value)) return value;
            return otherwise;
        }

        /// <summary>
        /// The fallback applies only to a missing key; a stored "null" still comes back as an empty
        /// string.
        /// </summary>
        public string Value(string key, string otherwise)
        {
            if (keys.ContainsKey(key))
            {
                return TokenReplace(keys[key]);
            }
            return otherwise;
        }

        /// <summary>
        /// Matching of the "null" text ignores case, and the whole value must be exactly that text.
        /// It is checked after {bdid} is replaced.
        /// </summary>
        public string TokenReplace(string source)
        {
            if (source.Contains("{bdid}")) source = source.Replace("{bdid}", StringsManager.Instance.BDID);
            if (source.ToLowerInvariant() == "null") source = "";
            return source;
        }
    }
}
