/*
 * Describes the running operating system with labels looked up in "OS_Values.xml", loaded by a
 * relative path. The constructor reads /ArrayOfPair/pair elements into a lookup in which the first
 * occurrence of a key wins. It then sets Platform; on NT it sets MajorVersion from a key built
 * from the version, and it picks Architecture by pointer size. Any failure is logged and leaves
 * the properties not yet reached as "". Each GetCurrentOperatingSystem call rereads the file.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace appupdatercore.utility
{
    public class OperatingSystem
    {
        public string Platform { get; private set; }
        public string MajorVersion { get; private set; }
        public string Architecture { get; private set; }

        private OperatingSystem()
        {
            try
            {
                // Set before anything can throw, so a failed load leaves "" rather than null.
                Platform = "";
                MajorVersion = "";
                Architecture = "";

                var lookup = new Dictionary<string, string>();

                var xmlDoc = new XmlDocument();

                xmlDoc.Load("OS_Values.xml");

                var pairElements = xmlDoc.SelectNodes("/ArrayOfPair/pair");
                if (pairElements != null)
                {
                    foreach (XmlNode pairNode in pairElements)
                    {
                        var key = pairNode.SelectSingleNode("Key");
                        var value = pairNode.SelectSingleNode("Value");

                        if ((key != null) && (value != null))
                        {
                            string keyText = key.InnerText ?? "";
                            string valueText = value.InnerText ?? "";

                            // May have been overwritten with something different, whatever...
                            if (!lookup.ContainsKey(keyText))
                            {
                                lookup.Add(keyText, valueText);
                            }
                        }
                    }
                }

                // The indexer throws KeyNotFoundException when "Platform" is absent; the catch
                // below then leaves MajorVersion and Architecture as "".
                Platform = lookup["Platform"] ?? "";

                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // For Windows version 6.1 the key is "MajorVersion_6_1"; a key not in the file
                    // gives "" without throwing.
                    var majorVersionKey = string.Format("MajorVersion_{0}_{1}",
                                                        Environment.OSVersion.Version.Major,
                                                        Environment.OSVersion.Version.Minor);
                    MajorVersion = lookup.ContainsKey(majorVersionKey) ? lookup[majorVersionKey] : "";
                }

                // UIntPtr.Size is 4 in a 32-bit process, so this reflects the process bitness: a
                // 32-bit process on 64-bit Windows reads "Architecture_32".
                if (UIntPtr.Size == 4)
                {
                    Architecture = lookup["Architecture_32"] ?? "";
                }
                else
                {
                    Architecture = lookup["Architecture_64"] ?? "";
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.ToString());
            }
        }

        public static OperatingSystem GetCurrentOperatingSystem()
        {
            return new OperatingSystem();
        }

        /// <summary>
        /// True for any NT version with major number 5; the minor number is not checked.
        /// </summary>
        public static bool IsXp()
        {
            return ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                    (Environment.OSVersion.Version.Major == 5));
        }
    }
}
