/*
 * Supplies the system GUID used in tracking records by reading it from a text file under the
 * machine-wide application data folder, and falls back to a newly generated GUID.
 */
using System;
using System.IO;

namespace appupdatercore.Tracking
{
    public static class TonopahGuid
    {
        private static readonly string TonopahGuidPath
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelvaTo\\Tonopah\\guid.txt");

        /// <summary>
        /// A missing file, empty content or text the Guid constructor rejects all yield a new
        /// random GUID, so in those cases each call returns a different value.
        /// </summary>
        public static Guid Guid()
        {
            if (!File.Exists(TonopahGuidPath))
            {
                return System.Guid.NewGuid();
            }

            string guid = File.ReadAllText(TonopahGuidPath);
            if (string.IsNullOrEmpty(guid))
            {
                return System.Guid.NewGuid();
            }

            try
            {
                return new System.Guid(guid);
            }
            catch
            {
                return System.Guid.NewGuid();
            }
        }
    }
}
