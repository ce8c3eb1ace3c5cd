namespace appupdatercommon.utilities
{
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine,
            CurrentUser,
            ClassesRoot,
            Users
        }

        internal static Microsoft.Win32.RegistryKey Root(Hive hive)
        {
            switch (hive)
            {
                case Hive.CurrentUser:
                    return Microsoft.Win32.Registry.CurrentUser;
                case Hive.ClassesRoot:
                    return Microsoft.Win32.Registry.ClassesRoot;
                case Hive.Users:
                    return Microsoft.Win32.Registry.Users;
                default:
                    return Microsoft.Win32.Registry.LocalMachine;
            }
        }
    }
}
