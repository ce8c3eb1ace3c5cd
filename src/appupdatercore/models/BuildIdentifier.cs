/*
 * Represents one installable build: its ID, display name, icon and the update records found for
 * it. Instances come only from the three static factories, which share Init to trim the names and
 * load an icon, and then set the ID. UpdateRecord is a view onto the first entry of
 * AllUpdateRecords, and HasUpdateRecord just checks that list, so both stay consistent with
 * anything added to the list directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using appupdatercore.Win32;
using appupdatercore.utility;

namespace appupdatercore.models
{
    public class BuildIdentifier
    {
        public readonly List<BuildUpdateRecord> AllUpdateRecords = new List<BuildUpdateRecord>();

        private BuildIdentifier()
        {
            // A fresh GUID per instance gives each build its own temporary storage folder, as used
            // by the Billboard paths.
            TemporaryStorageUID = Guid.NewGuid();
            SelectedForInstall = true;
            ApplicationIcon = null;
            UpdateUrl = null;
            // Assigning null while the list is empty leaves the list unchanged.
            UpdateRecord = null;
        }

        public Guid TemporaryStorageUID { get; private set; }

        public string ID { get; private set; }

        public string LocalizedApplicationName { get; private set; }

        public string IconExtractionExecutablePath { get; private set; }

        public System.Drawing.Image ApplicationIcon { get; private set; }

        public InstalledApplicationRecord InstalledApplicationRecord { get; private set; }

        public bool SelectedForInstall { get; set; }

        public bool HasUpdateUrl
        {
            get { return !string.IsNullOrEmpty(UpdateUrl); }
        }

        public string UpdateUrl { get; set; }

        public bool HasUpdateRecord
        {
            get { return AllUpdateRecords.Count > 0; }
        }

        public BuildUpdateRecord UpdateRecord
        {
            get
            {
                // Null when the list is empty; otherwise the first record is treated as the
                // current update.
                return HasUpdateRecord ? AllUpdateRecords[0] : null;
            }
            set
            {
                if (HasUpdateRecord)
                {
                    if (value == null)
                    {
                        // Setting null removes every record, not just the first, so
                        // HasUpdateRecord becomes false.
                        AllUpdateRecords.Clear();
                    }
                    else
                    {
                        // Replaces only the first record and keeps any later entries.
                        AllUpdateRecords[0] = value;
                    }
                }
                else
                {
                    if (value != null)
                    {
                        AllUpdateRecords.Add(value);
                    }
                }
            }
        }

        public bool HasUrgentUpdate { get; set; }

        public static BuildIdentifier CreateFromBuildID(
            String id, string localizedApplicationName, string iconExtractionExecutablePath)
        {
            BuildIdentifier build = new BuildIdentifier();
            build.Init(localizedApplicationName, iconExtractionExecutablePath);
            build.ID = id;

            return build;
        }

        public static BuildIdentifier CreateFromHintID(
            string hintId, string localizedApplicationName, string iconExtractionExecutablePath)
        {
            // Unlike CreateFromBuildID, the stored ID is whatever the registry lookup returns for
            // the hint, not the hint itself.
            string id = InstallInfoRegistryKeyFinder.GetBuildIDFromHint(hintId);

            BuildIdentifier build = new BuildIdentifier();
            build.Init(localizedApplicationName, iconExtractionExecutablePath);
            build.ID = id;

            return build;
        }

        public static BuildIdentifier CreateFromInstalledApplicationRecord(String id, string localizedApplicationName,
            string iconExtractionExecutablePath, InstalledApplicationRecord record)
        {
            BuildIdentifier build = new BuildIdentifier();
            build.Init(localizedApplicationName, iconExtractionExecutablePath);
            build.ID = id;
            build.InstalledApplicationRecord = record;

            return build;
        }

        private void Init(string localizedApplicationName, string iconExtractionExecutablePath)
        {
            // Both strings must be non-null, because Trim is called on them directly.
            LocalizedApplicationName = localizedApplicationName.Trim();
            IconExtractionExecutablePath = iconExtractionExecutablePath.Trim();

            // The icon is taken from the given executable when that file exists; ToBitmap makes a
            // separate image, so the icon can be disposed right after.
            if (File.Exists(IconExtractionExecutablePath))
            {
                System.Drawing.Icon icon = NativeMethods.ExtractIcon(IconExtractionExecutablePath, true);
                if (icon != null)
                {
                    ApplicationIcon = icon.ToBitmap();
                    icon.Dispose();
                }
            }

            // Falls back to the running program's own icon when none could be extracted from the
            // given path.
            if (ApplicationIcon == null)
            {
                System.Drawing.Icon icon = NativeMethods.ExtractIcon(Application.ExecutablePath, true);
                ApplicationIcon = icon.ToBitmap();
                icon.Dispose();
            }
        }

        public string ExtractHintFromID()
        {
            string[] parts = ID.Split(".".ToCharArray());

            if (parts.Length == 4)
            {
                return parts[2];
            }
            else if (parts.Length == 1)
            {
                return ID;
            }

            return null;
        }

        public override string ToString()
        {
            return "{BUILD " + ID + "}";
        }
    }
}
