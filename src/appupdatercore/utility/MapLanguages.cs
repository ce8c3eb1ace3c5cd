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
            CultureInfo ci_thread = CultureInfo.CurrentUICulture;
            string lcid = string.Format("0x{0:X4}", ci_thread.LCID);
            string lang = "";
            char[] s = "=".ToCharArray();

            using (TextReader reader = File.OpenText(languageFile))
            {
                string str = reader.ReadLine();

                
                while (str != null)
                {
                    string str1 = str.ToLowerInvariant().Trim();
                    string[] result1 = str1.Split(s, 2);
                    string lcid1 = result1[0].Trim();
                    string lang1 = result1.Length > 1 ? result1[1].Trim() : "";
                    if (lcid1.ToLowerInvariant() == lcid.ToLowerInvariant())
                    {
                        lang = lang1.Split('#')[0].Trim();
                        break;
                    }
                    str = reader.ReadLine();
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
