// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Cyrofen.Utilities
{
    // File helpers: shortcut targets, downloads and free file names.
    public static class FileUtils
    {
        // CLSID every Shell Link (.lnk) file carries right after its header size.
        private static readonly Guid s_LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        // Downloaded content is kept in a "Downloads" folder in the user's documents.
        private static readonly string s_ContentDownloadFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Downloads");

        // Returns the local path a Windows .lnk shortcut points to, read from the file's bytes
        // (Shell Link binary format), or null when path is not a readable .lnk with a local target.
        public static string GetShortCutTargetPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(path) || new FileInfo(path).Length > 1024 * 1024)
                    return null;

                byte[] b = File.ReadAllBytes(path);
                // ShellLinkHeader: HeaderSize (0x4C), LinkCLSID, LinkFlags at 0x14.
                byte[] clsid = new byte[16];
                Array.Copy(b, 4, clsid, 0, 16);
                if (BitConverter.ToInt32(b, 0) != 0x4C || new Guid(clsid) != s_LinkClsid)
                    return null;
                int linkFlags = BitConverter.ToInt32(b, 0x14);

                int info = 0x4C;
                if ((linkFlags & 0x1) != 0)                         // HasLinkTargetIDList: skip it
                    info += 2 + BitConverter.ToUInt16(b, info);
                if ((linkFlags & 0x2) == 0)                         // no HasLinkInfo
                    return null;

                // LinkInfo: size, header size, flags, then offsets relative to its start.
                int headerSize = BitConverter.ToInt32(b, info + 4);
                int infoFlags = BitConverter.ToInt32(b, info + 8);
                if ((infoFlags & 0x1) == 0)                         // no VolumeIDAndLocalBasePath
                    return null;

                string basePath = ReadString(b, info + BitConverter.ToInt32(b, info + 0x10), false);
                string suffix = ReadString(b, info + BitConverter.ToInt32(b, info + 0x18), false);
                if (headerSize >= 0x24)
                {
                    // The Unicode LocalBasePath and CommonPathSuffix, when present, win.
                    int unicodeBase = BitConverter.ToInt32(b, info + 0x1C);
                    int unicodeSuffix = BitConverter.ToInt32(b, info + 0x20);
                    if (unicodeBase != 0)
                        basePath = ReadString(b, info + unicodeBase, true);
                    if (unicodeSuffix != 0)
                        suffix = ReadString(b, info + unicodeSuffix, true);
                }

                string target = basePath + suffix;
                return target.Length == 0 ? null : target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Reads a NUL-terminated string: UTF-16LE, or the system ANSI code page.
        private static string ReadString(byte[] b, int offset, bool unicode)
        {
            int end = offset;
            if (unicode)
            {
                while (b[end] != 0 || b[end + 1] != 0)
                    end += 2;
                return Encoding.Unicode.GetString(b, offset, end - offset);
            }
            while (b[end] != 0)
                end++;
            return Encoding.Default.GetString(b, offset, end - offset);
        }

        // Downloads url to path, creating its folder, and returns path; null on failure, in which
        // case no partial file is left behind.
        public static string DownloadFileToTempFolder(string url, string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
                return path;
            }
            catch (Exception ex)
            {
                Logger.Log("DownloadFileToTempFolder - " + url + " - " + ex.Message);
                try
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception)
                {
                }
                return null;
            }
        }

        // Path where downloaded content named fileName is kept; null for a null or empty name.
        public static string DownloadContentFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            return Path.Combine(s_ContentDownloadFolder, fileName);
        }

        // Full path in dir for name that no file or folder uses yet: dir\name, else
        // dir\"base (2).ext", "base (3).ext", ...
        public static string GetUniqueName(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            string baseName = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
                path = Path.Combine(dir, string.Format("{0} ({1}){2}", baseName, i, ext));
            return path;
        }
    }
}
