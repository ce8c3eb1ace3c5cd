/*
 * Declares P/Invoke signatures and constants for Windows shell, window, device-context and
 * registry calls as static members of one class. The registry entries fit an open-then-query
 * sequence: RegOpenKeyEx on a predefined root such as HKEY_LOCAL_MACHINE returns a key handle,
 * which RegQueryValueEx, RegGetValue or RegEnumKey then take as their first argument.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace appupdatercore.Win32
{
    public class Win32
    {
        public const uint SHGFI_ICON = 0x100;     // get icon
        public const uint SHGFI_LARGEICON = 0x0;    // get large icon
        public const uint SHGFI_SMALLICON = 0x1;    // get small icon
        /// <summary>
        /// Access rights and view flags are combined with bitwise OR into the sam argument of
        /// RegOpenKeyEx; the WOW64 flags pick the 32-bit or 64-bit registry view.
        /// </summary>
        public static int KEY_QUERY_VALUE = 0x0001;
        public static int KEY_WOW64_32KEY = 0x200;
        public static int KEY_WOW64_64KEY = 0x100;
        public static uint RRF_RT_ANY = 0x0000ffff;
        internal static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
        /// <summary>
        /// RegEnumKey returns this code once dwIndex passes the last subkey, so enumeration loops
        /// stop on it.
        /// </summary>
        public static int ERROR_NO_MORE_ITEMS = 259;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x0008;

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr ptr);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        public static extern IntPtr ReleaseDC(IntPtr hWnd, IntPtr hDc);

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 RegOpenKeyEx(UIntPtr hKey, String subKey, uint options, int sam, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern long RegGetValue(IntPtr hkey, String lpSubKey, String lpValue, uint dwFlags, out IntPtr pdwType, out IntPtr pvData, ref int lpcbData);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegEnumKey(IntPtr hKey, uint dwIndex, StringBuilder lpName, uint cchName);



    }
}
