/*
 * Root returns the LocalMachine registry key for any hive passed in. LocalMachine is the only
 * member defined.
 */
namespace appupdatercommon.utilities
{
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine
        }

        internal static Microsoft.Win32.RegistryKey Root(Hive hive)
        {
            return Microsoft.Win32.Registry.LocalMachine;
        }
    }
}
