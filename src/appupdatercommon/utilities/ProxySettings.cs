/*
 * The proxy choice. DownloadUtility attaches proxy credentials only under Default.
 */
namespace appupdatercommon.utilities
{
    public enum ProxySettings
    {
        Default,
        NoProxy,
        SpecifiedProxy
    }
}
