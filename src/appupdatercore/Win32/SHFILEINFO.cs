/*
 * Managed copy of the Win32 SHFILEINFO structure, laid out for passing to native shell calls.
 */
using System;

namespace appupdatercore.Win32
{
    public struct SHFILEINFO
    {
        internal IntPtr hIcon;
        internal int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// Both strings marshal as fixed inline character buffers of 260 and 80 characters.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
