/*
 * Static string helpers: one joins items into a single string, quoting them where needed; the
 * other formats a byte count with localized kb or mb units.
 */
using System;
using System.Linq;
using System.Text;
using appupdatercore.utility;

namespace appupdatercore.common
{
    public class FormatStringHelper
    {
        public static string ExtractStringArray(string[] array)
        {
            return ExtractStringArray(array, "");
        }

        /// <summary>
        /// Joins the items with delim. An item that contains a quote is wrapped in quotes with its
        /// quotes escaped; an item that contains whitespace is wrapped in quotes. For example, a b
        /// and x"y joined with a space give "a b" "x\"y". An empty array gives an empty string.
        /// </summary>
        public static string ExtractStringArray(string[] array, string delim)
        {
            StringBuilder builder = new StringBuilder();
            bool isFirst = true;
            foreach (string item in array)
            {
                if (!isFirst)
                {
                    builder.Append(delim);
                }

                if (item.Contains("\""))
                {
                    builder.Append("\"" + item.Replace("\"", "\\\"") + "\"");
                }
                else if (item.IndexOfAny(" \t\r\n".ToCharArray()) >= 0)
                {
                    builder.Append("\"" + item + "\"");
                }
                else
                {
                    builder.Append(item);
                }

                isFirst = false;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uses decimal units with one decimal place: 1,500,000 bytes gives 1.5 plus the mb string,
        /// 2,500 gives 2.5 plus kb, and 999,999 stays in kb as 1000.0.
        /// </summary>
        public static string FormatKBorMB(long bytes)
        {
            string kb = StringsManager.Instance.Value("kb");            
            string mb = StringsManager.Instance.Value("mb");
            
            double dob = System.Convert.ToDouble(bytes);
            double dmb = dob / 1000000;

            string sret = string.Format("{0:F1} ", dmb >= 1 ? dmb : dob / 1000);
            if (dmb >= 1)
                sret += mb;
            else
                sret += kb;

            return sret;
        }
    }
}
