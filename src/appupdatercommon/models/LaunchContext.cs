/*
 * Enumeration of launch contexts, numbered 0 to 4 in declaration order.
 */
namespace appupdatercommon.models
{
    public enum LaunchContext
    {
        Primary,
        Normal,
        Silent,
        Plugin,
        Bart
    }
}
