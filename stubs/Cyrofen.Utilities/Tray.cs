// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.IO;

namespace Cyrofen.Utilities
{
    // A named tray (a user's collection of items) kept on disk as
    //   %LocalApplicationData%\Cyrofen\Trays\<name>\
    // with one thumbnail file per item:
    //   Thumbnails\<providerID:N>_<itemID:N>.jpg
    public class Tray
    {
        private readonly string m_Folder;

        public Tray(string name)
        {
            m_Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyrofen", "Trays", name);
        }

        // Whether the tray's folder exists.
        public bool Exists
        {
            get { return Directory.Exists(m_Folder); }
        }

        // The stored thumbnail of the item, read into memory; null when the tray has none.
        public Stream GetThumbnail(Guid providerID, Guid itemID)
        {
            string file = Path.Combine(m_Folder, "Thumbnails", providerID.ToString("N") + "_" + itemID.ToString("N") + ".jpg");
            try
            {
                return File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
