/*
 * Installation status of a tracked application, with fixed numeric values 0 to 2.
 */
namespace appupdatercore.Tracking.Models
{
    public enum InstallState
    {
        Installed = 0,
        Misconfigured = 1,
        NotInstalled = 2,
    }
}
