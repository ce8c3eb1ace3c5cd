using appupdatercore.models;

namespace appupdatercore.models
{
    /// <summary>
    /// Represents the method that will handle notification of status about an ongoing update (up, down) load.
    /// </summary>
    public delegate void DownloadStatusEventHandler(DownloadStatusInfo info);
}
