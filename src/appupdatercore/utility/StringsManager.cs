/*
 * Lazily created, process-wide store of localized strings loaded from "strings_" + module + ext
 * for the current customer, variant and language, plus a BDID taken from the command line or the
 * build ID. Value expands a fixed set of {token} placeholders, most of which stand for other
 * string keys and are looked up recursively. keysUsed carries the tokens being expanded down the
 * recursion, so a cycle throws instead of looping. The public Value catches that, or any other
 * exception, and returns the key itself.
 */
using System;
using System.Collections.Generic;
using appupdatercore.controllers;

namespace appupdatercore.utility
{
    public class StringsManager
    {
        #region Singleton
        
        private static volatile StringsManager instance;
        private static readonly System.Object syncRoot = new System.Object();

        public static StringsManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null) instance = new StringsManager();
                    }
                }
            
                return instance;
            }
        }

        #endregion
private readonly Dictionary<string, string> keys = new Dictionary<string, string>();
private readonly string module;
private readonly string ext;
public readonly string BDID;

        private StringsManager()
        {
            module = ApplicationController.Instance.Settings.ModuleName;
            ext = ApplicationController.Instance.Settings.ResourceExtension;
            LoadStringWithCustomerVariantLanguage();
            
            if (ApplicationController.Instance.CommandLineManager.HasGivenOption("bdid"))
                BDID = ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("bdid").Argument;
            else
            {
	            // Example: "x/a.b.c.d" keeps "a.b.c.d" and has four dot parts, giving "c". "a.b"
	            // has no slash and fewer than four parts, giving "a".
	            string[] buildParts = ApplicationController.Instance.Settings.MyBuildID.Split("/".ToCharArray());
	            string buildID = (buildParts.Length>1?buildParts[1]:buildParts[0]);
	            string[] parts = buildID.Split(".".ToCharArray());
	            BDID = (parts.Length >= 4 ? parts[2] : parts[0]);
            }
        }

        private void LoadStringWithCustomerVariantLanguage()
        {
            string customer = ApplicationController.Instance.Settings.MyCustomer;
            if (customer.ToLowerInvariant() == "generic") customer = "";
            string variant = ApplicationController.Instance.Settings.MyVariant;
            string language = CustomerFileSupport.GetLanguage(ApplicationController.Instance.Settings.MyLanguage, true);

            CustomerFileSupport.LoadStrings("strings_" + module + ext, customer, variant, language, keys);
        }


        public string Value(string key)
        {
            // Let's keep in mind that this could be recursive since we may refer to other keys!
            try
            {
                // A fresh set of tokens per call; it grows only along a single chain of nested
                // expansions.
                Dictionary<string, string> keysUsed = new Dictionary<string, string>();
                return Value(keysUsed, key);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.ToString());
                return key;
            }
        }

        private string Value(Dictionary<string, string> keysUsed, string key)
        {
            string result;
            // A missing key returns the key as given, untrimmed; found values are expanded and
            // then trimmed.
            if (!keys.TryGetValue(key, out result)) return key;
            result = TokenReplace(keysUsed, result);
            return result.Trim();
        }

        private string TokenReplace(Dictionary<string, string> keysUsed, string source)
        {
            if (source == null || source.ToLowerInvariant() == "null") return "";
            // The BDID is a fixed value with no nested lookup, so this token cannot start a cycle.
            source = TokenReplaceGenericFixed(keysUsed, source, "{bdid}", Instance.BDID);
            // {title}, {shortTitle} and {appName} all expand to the application.name string; the
            // {literal.*} tokens instead name the keys title, shortTitle and application.name.
            source = TokenReplaceGenericValue(keysUsed, source, "{title}", "application.name");
            source = TokenReplaceGenericValue(keysUsed, source, "{shortTitle}", "application.name");
            source = TokenReplaceGenericValue(keysUsed, source, "{appName}", "application.name");
            source = TokenReplaceGenericValue(keysUsed, source, "{StartMenuFolder}", "startMenuFolderName");
            source = TokenReplaceGenericValue(keysUsed, source, "{BackgroundMon.title}", "settings.BackgroundMon.title");
            source = TokenReplaceGenericValue(keysUsed, source, "{name.full}", "name.full");
            source = TokenReplaceGenericValue(keysUsed, source, "{name.short}", "name.short");
            source = TokenReplaceGenericValue(keysUsed, source, "{literal.title}", "title");
            source = TokenReplaceGenericValue(keysUsed, source, "{literal.shortTitle}", "shortTitle");
            source = TokenReplaceGenericValue(keysUsed, source, "{literal.application.name}", "application.name");

            // Removes the token together with one adjoining space, so "App {majorVersion}" becomes
            // "App" rather than "App ".
            if (source.Contains("{majorVersion}"))
            {
                source = source.Replace(" {majorVersion}", "");
                source = source.Replace("{majorVersion} ", "");
                source = source.Replace("{majorVersion}", "");
            }
            return source;
        }

        /// <summary>
        /// Replace key with value but keeping track of the keys that we
        /// have visited so far to make sure we don't have infinite recursion.
        /// </summary>
        private string TokenReplaceGenericFixed(Dictionary<string, string> keysUsed, string source, string key, string value)
        {
            if (!source.Contains(key)) return source;
            // Check for infinite recursion
            if (keysUsed.ContainsKey(key)) throw new System.Exception("String key infinite recursion");
            keysUsed.Add(key, key);
            source = source.Replace(key, value);
            keysUsed.Remove(key);
            return source;
        }

        /// <summary>
        /// Replace key with value but keeping track of the keys that we
        /// have visited so far to make sure we don't have infinite recursion.
        /// </summary>
        private string TokenReplaceGenericValue(Dictionary<string, string> keysUsed, string source, string key,
                                                string valueKey)
        {
            // Example cycle: if application.name contains "{appName}", expanding it calls Value
            // for application.name again. That call meets {appName} while it is still in keysUsed
            // and throws.
            if (!source.Contains(key)) return source;
            // Check for infinite recursion
            if (keysUsed.ContainsKey(key)) throw new System.Exception("String key infinite recursion");
            keysUsed.Add(key, key);
            // Every occurrence gets the same fully expanded value of valueKey; the token is
            // removed from keysUsed afterwards, so a later sibling occurrence is not taken for a
            // cycle.
            source = source.Replace(key, Value(keysUsed, valueKey));
            keysUsed.Remove(key);
            return source;
        }
    }
}
