/*
 * Tracks byte counts for one build's download and turns them into a whole-number percentage. Clone
 * returns a separate instance with the same build and counters, so a snapshot does not change as
 * the original is updated.
 */
using System;

namespace appupdatercore.models
{
    /// <summary>
    /// Information about the progress of the download 
    /// Not XML serialized
    /// </summary>
    public class DownloadStatusInfo : ICloneable
    {
        public BuildIdentifier Build
        {
            get; private set;
        }
        public long TotalBytesToDownload
        {
            get; set;
        }
        public long TotalBytesDownloaded
        {
            get; set;
        }

        public DownloadStatusInfo(BuildIdentifier build)
        {
            Build = build;
            Clear();
        }
        public void Clear()
        {
            TotalBytesToDownload = 0;
            TotalBytesDownloaded = 0;
        }

        // Get the percentage - but watch out for division by zero!
        public int PercentBytesDownloaded
        {
            get
            {
                // A zero or negative total reports 0 instead of dividing by it.
                if (TotalBytesToDownload <= 0)
                {
                    return 0;
                }
                // Truncates, so 512 of 2048 gives 25 and 2047 of 2048 gives 99. The result is not
                // clamped if the downloaded count exceeds the total.
                return  (int)((double)TotalBytesDownloaded / TotalBytesToDownload * 100);
            }
        }

        public object Clone()
        {
            return new DownloadStatusInfo(Build)
                       {
                           TotalBytesToDownload = TotalBytesToDownload,
                           TotalBytesDownloaded = TotalBytesDownloaded
                       };
        }
    }
}
