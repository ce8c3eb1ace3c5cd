/*
 * Kinds of tracked update events: an update download and an update start.
 */
namespace appupdatercore.Tracking.Models
{
    public enum UpdateEventType
    {
        UpdateDownload,
        UpdateStart,
    }
}
