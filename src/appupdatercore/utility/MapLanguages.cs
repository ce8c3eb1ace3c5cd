/*
 * Maps the current UI culture's LCID to a language code by scanning a text file of lcid=language
 * lines. It returns the first match, or an empty string if nothing matches or the match is English
 * and bStripEnglish is set.
 */
using System;
using System.Globalization;
using System.IO;
using appupdatercore.controllers;

namespace appupdatercore.utility
{
    class MapLanguages
    {
        public static string FindLanguage(bool bStripEnglish, string languageFile)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            // Four uppercase hex digits, e.g. LCID 1033 gives 0x0409.
            string lcid = string.Format("0x{0:X4}", culture.LCID);
            string lang = "";
            char[] separator = "=".ToCharArray();

            using (TextReader reader = File.OpenText(languageFile))
            {
                string line = reader.ReadLine();

                
                while (line != null)
                {
                    string entry = line.ToLowerInvariant().Trim();
                    // The limit of 2 keeps any later '=' signs in the value.
                    string[] pair = entry.Split(separator, 2);
                    string entryLcid = pair[0].Trim();
                    string entryLang = pair.Length > 1 ? pair[1].Trim() : "";
                    if (entryLcid.ToLowerInvariant() == lcid.ToLowerInvariant())
                    {
                        // Text after '#' is dropped, and the line was lowercased, so '0x0409 = EN
                        // # English' yields en.
                        lang = entryLang.Split('#')[0].Trim();
                        break;
                    }
                    line = reader.ReadLine();
                }
            }
            if (lang == "en")
            {
                if (bStripEnglish)
                    lang = "";
            }
            
            return lang;
        }
    }
}
