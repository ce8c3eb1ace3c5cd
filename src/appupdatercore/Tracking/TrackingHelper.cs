/*
 * Sends update-event tracking records for the build currently being installed. ReportTrackingEvent
 * first makes sure UpdateTracker is initialized once per process. It then builds an
 * UpdateEventRecord from the application controller's launch context, the TonopahGuid value, and
 * old and new build numbers parsed from build ID strings, and hands it to UpdateTracker. All four
 * number getters look up the same build: the first one in the execution request that is both
 * selected for install and has an update record.
 */
using System;
using System.Linq;
using appupdatercore.Tracking.Models;
using appupdatercore.controllers;

namespace appupdatercore.Tracking
{
    public class TrackingHelper
    {
        /// <summary>
        /// Guards _initialized so that concurrent first calls initialize the tracker only once.
        /// </summary>
        private static readonly object LockObject = new object();
        private static bool _initialized;

        private static void Init()
        {
            lock (LockObject)
            {
                if (_initialized) return;

                // The returned Result is not checked, and _initialized becomes true even if client
                // creation failed, so later reports get a failure Result instead of a retry.
                UpdateTracker.Initialize("YOUR_ACCESS_KEY", "YOUR_SECRET_KEY", "bart-tracking-customer");

                _initialized = true;
            }
        }

        public static void ReportTrackingEvent(UpdateEventType eventType)
        {
            Init();

            var updateEvent = new UpdateEventRecord(eventType, ApplicationController.Instance.LaunchContext,
                        TonopahGuid.Guid(), GetOldBuildId(), GetOldBuildRev(), GetNewBuildId(), GetNewBuildRev());

            // The outcome is only written to the console; a failed send does not affect the
            // caller.
            Console.WriteLine(UpdateTracker.ReportUpdateEvent(updateEvent));
        }

        private static int GetOldBuildId()
        {
            int bdid = 0;

            var buildId = ApplicationController.Instance.ExecutionRequest.Builds.First(build => build.SelectedForInstall && build.HasUpdateRecord).ID;
            if (!string.IsNullOrEmpty(buildId))
            {
                var parts = buildId.Split('.');
                if (parts.Length == 4)
                {
                    int.TryParse(parts[2], out bdid);
                }
            }

            return bdid;
        }

        private static int GetOldBuildRev()
        {
            int rev = 0;

            var buildId = ApplicationController.Instance.ExecutionRequest.Builds.First(build => build.SelectedForInstall && build.HasUpdateRecord).ID;
            if (!string.IsNullOrEmpty(buildId))
            {
                var parts = buildId.Split('.');
                if (parts.Length == 4)
                {
                    int.TryParse(parts[3], out rev);
                }
            }

            return rev;
        }

        private static int GetNewBuildId()
        {
            int bdid = 0;

            // The new build comes from the update record's UpdateTo string and is parsed the same
            // way as the current ID.
            var buildId = ApplicationController.Instance.ExecutionRequest.Builds.First(build => build.SelectedForInstall && build.HasUpdateRecord).UpdateRecord.UpdateTo;
            if (!string.IsNullOrEmpty(buildId))
            {
                var parts = buildId.Split('.');
                if (parts.Length == 4)
                {
                    int.TryParse(parts[2], out bdid);
                }
            }

            return bdid;
        }

        private static int GetNewBuildRev()
        {
            int rev = 0;

            var buildId = ApplicationController.Instance.ExecutionRequest.Builds.First(build => build.SelectedForInstall && build.HasUpdateRecord).UpdateRecord.UpdateTo;
            if (!string.IsNullOrEmpty(buildId))
            {
                var parts = buildId.Split('.');
                if (parts.Length == 4)
                {
                    int.TryParse(parts[3], out rev);
                }
            }

            return rev;
        }
    }
}
