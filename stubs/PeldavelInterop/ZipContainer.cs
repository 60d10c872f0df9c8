// Stand-in for the maker's PeldavelInterop library (its container-file interop): only the
// members this project calls, over System.IO.Compression.
//
// A container is a zip file. Its layout here:
//   metadata.xml   optional; absent means no metadata:
//                    <Metadata>
//                      <UniqueID>d3b07384-...</UniqueID>      Guid
//                      <Version>1.2.0</Version>               System.Version text
//                      <FillType>fillTypeBitmap</FillType>    a FillType member name (fills only)
//                      <Titles><Text lang="EN">Red bricks</Text><Text lang="DE">...</Text></Titles>
//                      <Keywords><Text lang="EN">brick, wall</Text></Keywords>
//                    </Metadata>
//                  (each MetadataProperty is the element of the same name)
//   thumbnail.png  optional thumbnail image (any format WPF decodes)
//   preview.png    optional tiled-preview image of a fill
// A file that is not a well-formed zip, or whose metadata.xml is not well-formed XML, throws
// System.IO.InvalidDataException when opened.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Cyrofen.Utilities;

namespace PeldavelInterop
{
    public enum ZipFileOpenMode
    {
        ReadOnly,
        ReadWrite,
    }

    public enum MetadataProperty
    {
        UniqueID,
        Keywords,
        Titles,
    }

    public enum FillType
    {
        fillTypeUnknown,
        fillTypeBitmap,
        fillTypeVector,
        fillTypeFountain,
    }

    public class ZipContainer : IDisposable
    {
        private const string kMetadataEntry = "metadata.xml";
        protected const string kThumbnailEntry = "thumbnail.png";
        protected const string kPreviewEntry = "preview.png";

        private FileStream m_Stream;
        private ZipArchive m_Archive;

        // Opens the container at path read-only.
        public ZipContainer(string path) : this(path, ZipFileOpenMode.ReadOnly)
        {
        }

        // Opens the container at path; ReadWrite locks the file until Close.
        public ZipContainer(string path, ZipFileOpenMode mode)
        {
            Mode = mode;
            bool readOnly = (mode == ZipFileOpenMode.ReadOnly);
            m_Stream = new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite,
                readOnly ? FileShare.Read : FileShare.None);
            try
            {
                m_Archive = new ZipArchive(m_Stream, readOnly ? ZipArchiveMode.Read : ZipArchiveMode.Update);
                ZipArchiveEntry entry = m_Archive.GetEntry(kMetadataEntry);
                if (entry != null)
                {
                    using (Stream s = entry.Open())
                        Metadata = XDocument.Load(s).Root;
                }
                else
                    Metadata = new XElement("Metadata");
            }
            catch (XmlException ex)
            {
                Close();
                throw new InvalidDataException("The container's " + kMetadataEntry + " is not well-formed.", ex);
            }
            catch
            {
                Close();
                throw;
            }
        }

        protected ZipFileOpenMode Mode { get; private set; }

        // The root of metadata.xml, in memory.
        protected XElement Metadata { get; private set; }

        // True for an existing file that starts with the zip local file header signature.
        public static bool IsZipContainer(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
                byte[] b = new byte[4];
                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (s.Read(b, 0, 4) != 4)
                        return false;
                }
                return b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04;   // "PK\3\4"
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The Guid stored for prop; Guid.Empty when absent or not a Guid.
        public Guid GetGUIDMetadata(MetadataProperty prop)
        {
            Guid value;
            return Guid.TryParse((string)Metadata.Element(prop.ToString()), out value) ? value : Guid.Empty;
        }

        // The per-language texts stored for prop; null when absent.
        public MultiLanguageString GetMultiLanguageStringMetadata(MetadataProperty prop)
        {
            XElement element = Metadata.Element(prop.ToString());
            if (element == null)
                return null;
            MultiLanguageString value = new MultiLanguageString();
            foreach (XElement text in element.Elements("Text").Where(t => t.Attribute("lang") != null))
                value.SetLangString((string)text.Attribute("lang"), text.Value);
            return value;
        }

        // The stored thumbnail, read into memory; null when there is none. The size is the
        // caller's wish only: there is a single stored thumbnail, which callers scale.
        public Stream GetThumbnail(int width, int height)
        {
            return ReadEntry(kThumbnailEntry);
        }

        // True when the stored Version is older than version. A container without a Version
        // counts as 0.0; a version that does not parse is never newer.
        public bool IsVersionOlderThan(string version)
        {
            Version wanted = ParseVersion(version);
            if (wanted == null)
                return false;
            Version stored = ParseVersion((string)Metadata.Element("Version")) ?? new Version(0, 0, 0, 0);
            return stored < wanted;
        }

        // Saves pending changes (ReadWrite) and releases the file; later calls do nothing.
        public void Close()
        {
            try
            {
                if (m_Archive != null)
                    m_Archive.Dispose();
            }
            finally
            {
                m_Archive = null;
                if (m_Stream != null)
                    m_Stream.Dispose();
                m_Stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        // The entry's content, read into memory; null when there is no such entry.
        protected Stream ReadEntry(string name)
        {
            ZipArchiveEntry entry = m_Archive.GetEntry(name);
            if (entry == null)
                return null;
            MemoryStream copy = new MemoryStream();
            using (Stream s = entry.Open())
                s.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        // Replaces metadata.xml in the archive with Metadata; written to the file on Close.
        protected void SaveMetadata()
        {
            if (Mode != ZipFileOpenMode.ReadWrite)
                throw new InvalidOperationException("The container was opened read-only.");
            ZipArchiveEntry entry = m_Archive.GetEntry(kMetadataEntry);
            if (entry != null)
                entry.Delete();
            using (Stream s = m_Archive.CreateEntry(kMetadataEntry).Open())
                new XDocument(Metadata).Save(s);
        }

        // Parses "1", "1.2", "1.2.3" or "1.2.3.4"; missing parts count as 0, so 1.2 == 1.2.0.0.
        private static Version ParseVersion(string text)
        {
            Version v;
            if (text == null)
                return null;
            text = text.Trim();
            if (text.IndexOf('.') < 0)
                text += ".0";
            if (!Version.TryParse(text, out v))
                return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }

    // A fill (bitmap, vector or fountain pattern) container.
    public class FillContainer : ZipContainer
    {
        public FillContainer(string path, ZipFileOpenMode mode) : base(path, mode)
        {
        }

        // The kind of fill stored in FillType; fillTypeUnknown when absent or not a member name.
        public FillType Type
        {
            get
            {
                FillType type;
                string text = (string)Metadata.Element("FillType");
                return (text != null && Enum.TryParse(text.Trim(), out type) && Enum.IsDefined(typeof(FillType), type))
                    ? type : FillType.fillTypeUnknown;
            }
        }

        // The image to tile as the fill's preview: preview.png, else the thumbnail, read into
        // memory. The size is the caller's wish only. A fill with neither image is malformed and
        // throws InvalidDataException.
        public Stream GetImageForTiledPreview(int width, int height)
        {
            Stream image = ReadEntry(kPreviewEntry) ?? ReadEntry(kThumbnailEntry);
            if (image == null)
                throw new InvalidDataException("The fill container has no preview image.");
            return image;
        }

        // Stores value as the per-language texts of prop (null removes them); the file is
        // written on Close. Throws InvalidOperationException in ReadOnly mode.
        public void SetMultiLanguageStringMetadata(MetadataProperty prop, MultiLanguageString value)
        {
            if (Mode != ZipFileOpenMode.ReadWrite)
                throw new InvalidOperationException("The container was opened read-only.");
            XElement element = Metadata.Element(prop.ToString());
            if (element != null)
                element.Remove();
            if (value != null)
            {
                Metadata.Add(new XElement(prop.ToString(), value.Languages.Select(lang =>
                    new XElement("Text", new XAttribute("lang", lang), value.GetLangString(lang) ?? ""))));
            }
            SaveMetadata();
        }
    }
}
