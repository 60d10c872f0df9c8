// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
// ShellUtils is a plain stand-in for the Windows shell: there is no shell here, so it has no
// icons to give. NativeTypes and NativeMethods are the real Win32 declarations.
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Cyrofen.Utilities
{
    // Win32 shell types, with their Windows SDK values.
    public static class NativeTypes
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        // SHGetFileInfo flags (SHGFI_*).
        [Flags]
        public enum SHGFI : uint
        {
            DISPLAYNAME = 0x000000200,
        }

        // Special folder ids (CSIDL_*).
        public enum CSIDL
        {
            DRIVES = 0x0011,
            COMMON_DOCUMENTS = 0x002e,
        }

        // System image list sizes (SHIL_*).
        public enum SHIL
        {
            LARGE = 0x0,
            SHIL_EXTRALARGE = 0x2,
            SHIL_JUMBO = 0x4,
        }

        // IShellItemImageFactory::GetImage flags.
        [Flags]
        public enum SIIGBF
        {
            SIIGBF_RESIZETOFIT = 0x00,
            SIIGBF_ICONONLY = 0x04,
            SIIGBF_THUMBNAILONLY = 0x08,
            SIIGBF_INCACHEONLY = 0x10,
        }
    }

    public static class NativeMethods
    {
        // shell32's SHGetFileInfoW; returns non-zero on success.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref NativeTypes.SHFILEINFO psfi, int cbFileInfo, NativeTypes.SHGFI uFlags);
    }

    public static class ShellUtils
    {
        // Index of the path's icon in the shell's system image list; -1: no shell here.
        public static int GetFolderIconIndex(string path)
        {
            return -1;
        }

        // Index of the special folder's icon in the shell's system image list; -1: no shell here.
        public static int GetFolderIconIndex(NativeTypes.CSIDL csidl)
        {
            return -1;
        }

        // The system image list icon at iconIndex in the given size; null: no shell icons here.
        public static ImageSource GetFolderIcon(int iconIndex, NativeTypes.SHIL size)
        {
            return null;
        }

        // The special folder's display name, as the shell names it in English.
        public static string GetFolderName(NativeTypes.CSIDL csidl)
        {
            switch (csidl)
            {
                case NativeTypes.CSIDL.DRIVES:
                    return "Computer";
                case NativeTypes.CSIDL.COMMON_DOCUMENTS:
                    return "Public Documents";
                default:
                    return csidl.ToString();
            }
        }
    }
}
