/*
 * Collects Win32 declarations from gdi32, user32, advapi32 and shell32, plus small helpers built
 * on them: a cached screen scaling factor, icon extraction for a file, a minimize-then-restore
 * sequence that raises a window, and reads under HKEY_LOCAL_MACHINE. The DPI and icon helpers
 * release each native handle they acquire (ReleaseDC, DestroyIcon) inside the same call. The
 * registry helpers use RegistryReader instead of the advapi32 declarations here. They open, read
 * and dispose a reader on each call, and yield null or an empty list when the key cannot be
 * opened.
 */
using appupdatercommon.utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace appupdatercore.Win32
{
    public static class NativeMethods
    {
        /// <summary>
        /// Commands for the nCmdShow argument of ShowWindow; several names share a value, such as
        /// SW_NORMAL and SW_SHOWNORMAL at 1.
        /// </summary>
        private const Int32 SW_HIDE = 0;
        private const Int32 SW_SHOWNORMAL = 1;
        private const Int32 SW_NORMAL = 1;
        private const Int32 SW_SHOWMINIMIZED = 2;
        private const Int32 SW_SHOWMAXIMIZED = 3;
        private const Int32 SW_MAXIMIZE = 3;
        private const Int32 SW_SHOWNOACTIVATE = 4;
        private const Int32 SW_SHOW = 5;
        private const Int32 SW_MINIMIZE = 6;
        private const Int32 SW_SHOWMINNOACTIVE = 7;
        private const Int32 SW_SHOWNA = 8;
        private const Int32 SW_RESTORE = 9;
        private const Int32 SW_SHOWDEFAULT = 10;
        private const Int32 SW_FORCEMINIMIZE = 11;
        private const Int32 SW_MAX = 11;

        /// <summary>
        /// Access-rights and view flags for the sam argument of RegOpenKeyEx; the WOW64 flags pick
        /// the 64-bit or 32-bit registry view and are OR-ed with the access bits.
        /// </summary>
        public static int KEY_QUERY_VALUE = 0x0001;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;
        /// <summary>
        /// RegGetValue flag that accepts a value of any registry type.
        /// </summary>
        public static uint RRF_RT_ANY = 0x0000ffff;
        /// <summary>
        /// Predefined HKEY_LOCAL_MACHINE handle, typed as UIntPtr to match the hKey parameter of
        /// RegOpenKeyEx.
        /// </summary>
        internal static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        /// <summary>
        /// Returned by registry enumeration once the index passes the last subkey, which is what
        /// ends an enumeration loop.
        /// </summary>
        public static int ERROR_NO_MORE_ITEMS = 259;
        public const uint SHGFI_ICON = 0x000000100;     // get icon
        /// <summary>
        /// Zero, so OR-ing it in adds no bit; SHGetFileInfo returns the large icon whenever
        /// SHGFI_SMALLICON is absent.
        /// </summary>
        public const uint SHGFI_LARGEICON = 0x000000000;

        public const uint SHGFI_SMALLICON = 0x000000001;      // get small icon

        /// <summary>
        /// Region handles created by these GDI calls must be freed with DeleteObject, unless a
        /// successful SetWindowRgn has passed ownership to the system.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn
        (
            int x1,
            int y1,
            int x2,
            int y2,
            int cx,
            int cy
        );

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRectRgn(
            int nLeftRect,
            int nTopRect,
            int nRightRect,
            int nBottomRect);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateEllipticRgn(
          int nLeftRect,
          int nTopRect,
          int nRightRect,
          int nBottomRect);

        /// <summary>
        /// Writes the combination of the two source regions into hrgnDest, which must already be a
        /// valid region handle.
        /// </summary>
        [DllImport("gdi32", EntryPoint = "CombineRgn")]
        public static extern Int32 CombineRgn(IntPtr hrgnDest, IntPtr hrgnSrc1, IntPtr hrgnSrc2, Int32 fnCombineMode);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(System.IntPtr hObject);

        [DllImport("gdi32")]
        public static extern IntPtr AddFontMemResourceEx(
    IntPtr pbFont,
    uint cbFont,
    IntPtr pdv,
    [System.Runtime.InteropServices.In] ref uint pcFonts);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32")]
        public static extern Int32 SetWindowRgn(IntPtr hWnd, IntPtr hRgn, Boolean bRedraw);

        [DllImport("user32.dll")]
        public static extern int EnableMenuItem(IntPtr hMenu, int wIDEnableItem, int wEnable);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);
        
        /// <summary>
        /// A zero window handle gives the device context of the whole screen, which must be handed
        /// back through ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr ptr);
        
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

        /// <summary>
        /// Returns a Win32 error code, zero on success, and writes the opened key handle to
        /// phkResult.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyEx")]
        public static extern int RegOpenKeyEx(
        UIntPtr hKey,
        string subKey,
        uint options,
        Int32 sam,
        out IntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegGetValue", SetLastError = true)]
        public static extern int RegGetValue(
            IntPtr hkey,
            string lpSubKey,
            string lpValue,
            uint dwFlags,
            out IntPtr pdwType,
            out IntPtr pvData,
            ref int lpcbData
            );

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW", SetLastError = true)]
        public static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            IntPtr lpReserved,
            out uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData
            );

        /// <summary>
        /// Called with dwIndex counting up from 0; cchName is the buffer size in characters, and
        /// the loop stops when ERROR_NO_MORE_ITEMS comes back.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegEnumKey", SetLastError = false)]
        public static extern int RegEnumKey(
            IntPtr hKey,
            uint dwIndex,
            System.Text.StringBuilder lpName,
            uint cchName
            );

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        /// <summary>
        /// Computes the scaling factor once and caches it in the caller-owned dpiFactor, where 0
        /// means not yet computed. A device value of 144 yields 144 / 96 = 1.5, and later calls
        /// return 1.5 without touching GDI. A device value of 0 would leave the cache at 0, so
        /// every call would query again.
        /// </summary>
        public static float GetDPIFactor(ref float dpiFactor)
        {
            if (dpiFactor != 0f)
                return dpiFactor;

            IntPtr hDC = NativeMethods.GetDC(IntPtr.Zero);
            float ratio = NativeMethods.GetDeviceCaps(hDC, 88);
            // The screen DC is released right after the single query, so no GDI handle outlives
            // the call.
            NativeMethods.ReleaseDC(IntPtr.Zero, hDC);

            dpiFactor = ratio / 96.0f;

            return dpiFactor;
        }

        public static Icon ExtractIcon(string fileExeName, bool smallIcon)
        {
            // Empty names and paths that do not exist yield null before any shell call is made.
            if (string.IsNullOrEmpty(fileExeName))
                return null;

            if (!File.Exists(fileExeName))
                return null;

            SHFILEINFO shinfo = new SHFILEINFO();

            // The structure size tells the shell how much of SHFILEINFO it may fill; the flags
            // choose the small or large icon.
            NativeMethods.SHGetFileInfo(fileExeName, 0, ref shinfo, (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo),
           NativeMethods.SHGFI_ICON | (smallIcon ? NativeMethods.SHGFI_SMALLICON : NativeMethods.SHGFI_LARGEICON));

            // The shell's icon handle is ours to destroy once the icon is copied
            Icon icon;
            using (Icon shellIcon = Icon.FromHandle(shinfo.hIcon))
            {
                icon = (Icon)shellIcon.Clone();
            }
            DestroyIcon(shinfo.hIcon);
            return icon;
        }

        /// <summary>
        /// Minimizing first and then restoring makes Windows activate and redisplay the window,
        /// which brings it forward even when it was already in its normal state.
        /// </summary>
        public static void BringWindowToFront(System.IntPtr handle)
        {
            NativeMethods.ShowWindow(handle, NativeMethods.SW_SHOWMINIMIZED);
            NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
        }

        /// <summary>
        /// Opens the key under HKEY_LOCAL_MACHINE, reads the named value with null as the fallback
        /// passed to Read, and returns null when the key cannot be opened; the reader is disposed
        /// before returning.
        /// </summary>
        public static string GetHKLMRegistryValue(string keyName, string keyValue)
        {
            Registry.Hive hive = Registry.Hive.LocalMachine;
            RegistryReader baseReader = RegistryReader.Open(hive, keyName);
            var value = baseReader?.Read(keyValue, default(string));
            baseReader?.Dispose();
            return value;
        }

        /// <summary>
        /// Same pattern as the string read but for an int?, so a key that cannot be opened gives
        /// null rather than 0.
        /// </summary>
        public static int? GetHKLMRegistryValueIntNullable(string keyName, string keyValue)
        {
            Registry.Hive hive = Registry.Hive.LocalMachine;
            RegistryReader baseReader = RegistryReader.Open(hive, keyName);
            var value = baseReader?.Read(keyValue, default(int?));
            baseReader?.Dispose();
            return value;
        }

        /// <summary>
        /// Returns the names of the subkeys, or an empty list rather than null when the key cannot
        /// be opened.
        /// </summary>
        public static List<string> GetHKLMSubKeyNames(string keyName)
        {
            List<string> list = new List<string>();
            Registry.Hive hive = Registry.Hive.LocalMachine;
            RegistryReader baseReader = RegistryReader.Open(hive, keyName);
            if(baseReader != null)
            {
                list.AddRange(baseReader.SubKeys);
                baseReader.Dispose();
            }
            
            return list;
        }
    }
}
