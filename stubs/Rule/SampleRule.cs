// Stand-in for a vendor's qualification rule DLL, which the product downloads (zipped, Authenticode-signed)
// from the rule master record and runs through IsRequirementMet. The result is set by the rule's
// xml_message_in: "pass=BOOL;code=INT".
using System;
using System.IO;
using System.Xml.Serialization;

namespace SampleRule
{
    public class XmlData
    {
        public long errorCode;
        public bool pass;
        public string urlFailureResolution = string.Empty;
    }

    internal static class RuleLogic
    {
        public static string LastMessageIn;

        public static bool Run(string xmlIn, out string xmlOut)
        {
            LastMessageIn = xmlIn;
            XmlData data = new XmlData();
            data.pass = true;
            foreach (string part in (xmlIn ?? "").Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }
                string key = pair[0].Trim().ToLowerInvariant();
                string value = pair[1].Trim();
                if (key == "pass")
                {
                    data.pass = bool.Parse(value);
                }
                else if (key == "code")
                {
                    data.errorCode = long.Parse(value);
                }
            }

            XmlSerializer serializer = new XmlSerializer(typeof(XmlData));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, data);
                xmlOut = writer.ToString();
            }
            return data.pass;
        }
    }

    // API 1: IsRequirementMet only.
    public class PassFailRule
    {
        public static bool IsRequirementMet(string xmlIn, out string xmlOut)
        {
            return RuleLogic.Run(xmlIn, out xmlOut);
        }
    }

    // API 2: also GetApiVersion and GetLoggingData, which the product logs after the run.
    public class ApiTwoRule
    {
        public static bool IsRequirementMet(string xmlIn, out string xmlOut)
        {
            return RuleLogic.Run(xmlIn, out xmlOut);
        }

        public static int GetApiVersion()
        {
            return 2;
        }

        public static string GetLoggingData(out string level)
        {
            level = "info";
            return "ApiTwoRule ran with '" + RuleLogic.LastMessageIn + "'";
        }
    }
}
