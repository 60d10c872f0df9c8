// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Cyrofen.Utilities
{
    // Font file helpers.
    public static class FontUtils
    {
        private static readonly string[] s_FontExtensions =
            { ".ttf", ".otf", ".ttc", ".otc", ".fon", ".fnt", ".pfb", ".pfm" };

        private static readonly Encoding s_MacRoman = GetMacRomanEncoding();

        // True when path has a font file extension; false for null, empty or invalid paths.
        public static bool IsFontFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                return s_FontExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // The font's name from a TrueType/OpenType file (first font of a collection): the 'name'
        // table's full name (ID 4), else its family name (ID 1), preferring Windows English, then
        // any Unicode record, then Mac Roman. Null when the file has no readable name.
        public static string GetFontName(string path)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    uint tag = ReadUInt32(reader);
                    if (tag == 0x74746366)                      // 'ttcf': use the first font
                    {
                        reader.BaseStream.Position = 12;
                        reader.BaseStream.Position = ReadUInt32(reader);
                        tag = ReadUInt32(reader);
                    }
                    if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565)   // 1.0, 'OTTO', 'true'
                        return null;

                    int numTables = ReadUInt16(reader);
                    reader.BaseStream.Position += 6;
                    for (int i = 0; i < numTables; i++)
                    {
                        uint tableTag = ReadUInt32(reader);
                        ReadUInt32(reader);                     // checksum
                        uint offset = ReadUInt32(reader);
                        ReadUInt32(reader);                     // length
                        if (tableTag == 0x6E616D65)             // 'name'
                            return ReadNameTable(reader, offset);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string ReadNameTable(BinaryReader reader, long table)
        {
            reader.BaseStream.Position = table + 2;             // skip format
            int count = ReadUInt16(reader);
            long strings = table + ReadUInt16(reader);

            string best = null;
            int bestRank = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int platform = ReadUInt16(reader), encoding = ReadUInt16(reader), language = ReadUInt16(reader);
                int nameID = ReadUInt16(reader), length = ReadUInt16(reader), offset = ReadUInt16(reader);

                Encoding enc = (platform == 0 || platform == 3) ? Encoding.BigEndianUnicode
                    : (platform == 1 && encoding == 0) ? s_MacRoman : null;
                if ((nameID != 4 && nameID != 1) || enc == null)
                    continue;
                int rank = (nameID == 4 ? 0 : 3) + (platform == 3 && language == 0x409 ? 0 : platform == 1 ? 2 : 1);
                if (rank >= bestRank)
                    continue;

                long next = reader.BaseStream.Position;
                reader.BaseStream.Position = strings + offset;
                string name = enc.GetString(reader.ReadBytes(length)).Trim('\0', ' ');
                reader.BaseStream.Position = next;
                if (name.Length > 0)
                {
                    best = name;
                    bestRank = rank;
                }
            }
            return best;
        }

        // True when a font file of the same name is in the system font folder.
        public static bool IsFontFileInstalled(string path)
        {
            try
            {
                string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                if (string.IsNullOrEmpty(fonts) || string.IsNullOrEmpty(path))
                    return false;
                return File.Exists(Path.Combine(fonts, Path.GetFileName(path)));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // Font files are big-endian.
        private static int ReadUInt16(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(2);
            if (b.Length < 2)
                throw new EndOfStreamException();
            return (b[0] << 8) | b[1];
        }

        private static uint ReadUInt32(BinaryReader reader)
        {
            return ((uint)ReadUInt16(reader) << 16) | (uint)ReadUInt16(reader);
        }

        private static Encoding GetMacRomanEncoding()
        {
            // Runtimes without the Mac code page fall back to Latin-1, which agrees on ASCII.
            try
            {
                return Encoding.GetEncoding(10000);
            }
            catch (Exception)
            {
                return Encoding.GetEncoding(28591);
            }
        }
    }
}
