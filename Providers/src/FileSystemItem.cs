/*
 * Models a local file, folder, shortcut or UNC share as a search result and transfer source. Its
 * title, asset type, metadata and images are derived on demand from the path. Shortcuts are
 * resolved through TargetPath before the file is opened, and container metadata is read by opening
 * the target read-only. Thumbnails come first from a synchronous load on the calling thread. If
 * that finds nothing, a placeholder is shown and a background STA thread loads an icon, announcing
 * it through a Thumbnail change notification. ClearImageMemory drops every cached image and raises
 * the cancel flag that the loaders check between steps; the next Thumbnail read lowers it again.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Permissions;
using Cyrofen.Utilities;
using System.Windows.Media;
using Microsoft.Win32.SafeHandles;
using System.Windows.Interop;
using PeldavelInterop;

namespace Providers
{
    public class FileSystemItem : PropertyChangeNotifier, ISearchResultItem, ITransferSource
    {
        private string m_URI;
        private Guid m_UniqueID;
        private string m_Title;
        /// <summary>
        /// Holds only a value assigned through the AssetType setter; while it is Unknown, the
        /// getter works out the type from the extension again on every read.
        /// </summary>
        private AssetType m_AssetType = AssetType.Unknown;
        /// <summary>
        /// Null means the subtype has not been worked out yet. Once the getter has run it holds a
        /// value, None included, and that value is returned from then on.
        /// </summary>
        private AssetSubType? m_AssetSubType = null;
        /// <summary>
        /// True once either loader has stored a real image, or the STA loader has stored the
        /// NoThumb placeholder; the Thumbnail getter then returns the cached image without loading
        /// again.
        /// </summary>
        bool m_bRealThumbLoaded = false;
        /// <summary>
        /// Set for the duration of a load inside the Thumbnail getter; the getter clears it before
        /// returning, and LoadThumbSTA also clears it when it finishes.
        /// </summary>
        bool m_bLoadingRealThumb = false;
        private BitmapImage m_TiledPreviewImage = null;
        /// <summary>
        /// ShowingNoImageThumb is true only when the STA loader fell back to NoThumb;
        /// ShowingEmptyThumb starts true, turns false when a loader runs, and is set back to true
        /// by ClearImageMemory.
        /// </summary>
        bool m_bShowingNoImageThumb = false;
        bool m_bShowingEmptyThumb = true;
        private bool m_isPurchased = false;
        private bool m_isInstalled = false;
        private bool m_isDownloaded = false;
        private bool m_needUpdate = false;
        /// <summary>
        /// m_STAThumbnail holds the image from the background STA load and takes precedence over
        /// m_Thumbnail, which holds the synchronous result or the EmptyThumb placeholder.
        /// </summary>
        object m_STAThumbnail = null;
        object m_FullImage = null;
        object m_Thumbnail = null;

        /// <summary>
        /// Extensions carry the leading dot and are compared case-insensitively with
        /// Path.GetExtension, so "photo.jpg" matches ".JPG" and yields Photo; this table is checked
        /// before the font and filter lists.
        /// </summary>
        private static readonly IList<AssetStringAndType> m_AssetTypeLookup =
            new ReadOnlyCollection<AssetStringAndType>(new[]
                {
                    new AssetStringAndType(".CDT", AssetType.Template),
                    new AssetStringAndType(".CPT", AssetType.PhotoObject),
                    new AssetStringAndType(".CDR", AssetType.Vector),
                    new AssetStringAndType(".PAT", AssetType.VectorPattern),
                    new AssetStringAndType(".JPG", AssetType.Photo),
                    new AssetStringAndType(".JPEG", AssetType.Photo),
                    new AssetStringAndType(".PNG", AssetType.Photo),
                    new AssetStringAndType(".BMP", AssetType.Photo),
                    new AssetStringAndType(".TIF", AssetType.Photo),
                    new AssetStringAndType(".TIFF", AssetType.Photo),
                    new AssetStringAndType(".GIF", AssetType.Photo),
                    new AssetStringAndType(".ICO", AssetType.Photo),
                    new AssetStringAndType(".RAW", AssetType.Photo),
                    new AssetStringAndType(".CR2", AssetType.Photo),
                    new AssetStringAndType(".NEF", AssetType.Photo),
                    new AssetStringAndType(".ORF", AssetType.Photo),
                    new AssetStringAndType(".FILL", AssetType.Fill),
                });

        private struct AssetStringAndType
        {
            private readonly string m_Str;
            private readonly AssetType m_Type;

            public AssetStringAndType(string strIN, AssetType typeIN)
            {
                m_Str = strIN;
                m_Type = typeIN;
            }

            public string Extension { get { return m_Str; } }
            public AssetType Type { get { return m_Type; } }
        }


        /// <summary>
        /// Shared by every item, so only one thumbnail-interface read runs at a time across all
        /// threads; icon loading is not covered by it.
        /// </summary>
        private static object m_IOReadLock = new object(); //used when reading thumbnail from file

        /// <summary>
        /// Built from the SystemRoot environment variable, so C:\Windows gives C:\Windows\Fonts. An
        /// item's directory is compared with it to trigger the temp-copy path for font thumbnails.
        /// </summary>
        private static string kSystemFontFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "Fonts");

        /// <summary>
        /// The provider item ID and the URI both start as the given path. Setting URI already
        /// raises the Path and Title notifications, and NeedUpdate starts true while IsInstalled
        /// and IsDownloaded start false.
        /// </summary>
        public FileSystemItem(string path)
        {
            ProviderID = SearchProviders.kFileSystemProviderGuid;
            ProviderItemID = path;                                          
            URI = path;                                             
            IsInstalled = IsDownloaded = false;
            NeedUpdate = true;
            Metadata = new Dictionary<string, object>();
        }

        ~FileSystemItem()
        {
        }

        #region ISearchResultItem Members

        public virtual Guid ProviderID
        {
            get;
            private set;
        }

        public virtual string ProviderItemID
        {
            get;
            private set;
        }

        public virtual string Description { get; private set; }
        public virtual string FeatureEntitlementID { get; set; }
        public virtual string WebsiteUrl { get { return null; } } //we are a local file, no website
        public virtual string SmallImageUrl { get { return null; } }
        public virtual string LargeImageUrl { get { return null; } }
        public virtual string PreviewImageUrl { get { return null; } }
        public virtual Uri DetailedInfoURL { get { return null; } }
        public virtual string PromotionText { get { return null; } }
        public virtual int Badge { get; private set; }
        public virtual bool IsComp { get; private set; }


        public virtual Stream GetThumbnailStream() 
        {
            return null;
        }



        public virtual List<Tuple<string, string>> UnknownAttributes { get; set; } //added for 19.2 to allow us some flexibility for adding new features w/o changing DM


        public virtual string OwningTray { get; set; }
        public virtual Guid OwningTrayItemID { get; set; }
        public virtual Stream ThumbToSaveToTray { get; set; }
        public virtual string OwnerNickname { get { return null; } }

        public virtual int TotalNumberApplies { get; set; }

        public virtual int TotalNumberFavorites { get; set; }

        public virtual int TotalNumberVotes { get; set; }

        public virtual int UserVote { get; set; }

        public virtual void ResetTotalNumberVotes() { }

        public virtual bool IsUserFavorite { get; set; }

        #endregion

        #region ITransferSource Members

        /// <summary>
        /// Path is an alias for URI, so both share one backing field and one setter.
        /// </summary>
        public virtual string Path { get { return URI; } set { URI = value; } }
        public virtual string URI
        {
            get { return m_URI; }
            set
            {
                // Clearing m_Title makes the next Title read recompute the name for the new path,
                // which is why Title is notified along with Path.
                m_URI = value;
                m_Title = null;

                NotifyPropertyChanged("Path");
                NotifyPropertyChanged("Title");
            }
        }

        public virtual bool IsUNC
        {
            // Any path beginning with two backslashes, such as \\server\share, counts as a network
            // path.
            get { return Path.StartsWith(@"\\"); }
        }

        /// <summary>
        /// "\\server" has no backslash after index 2, so IndexOf returns -1 and it is a root UNC
        /// path; "\\server\share" finds one at index 8 and is not.
        /// </summary>
        public bool IsRootUNCPath
        {
            get { return IsUNC && (Path.IndexOf(@"\", 2) == -1); }
        }

        /// <summary>
        /// When the shortcut helper returns a non-empty target, that target is used; otherwise,
        /// including null or empty results, the item's own path is used. The file-reading members
        /// go through this, so a .lnk is read as its target.
        /// </summary>
        private string TargetPath
        {
            get
            {
                string target = Cyrofen.Utilities.FileUtils.GetShortCutTargetPath(Path);
                if (String.IsNullOrEmpty(target))
                    target = Path;
                return target;
            }
        }

        public String ParentFolderID
        {
            // GetDirectoryName returns null for a root such as "C:\", so a drive has no parent
            // folder ID.
            get { return System.IO.Path.GetDirectoryName(Path); }
        }

        public DateTime DateTime
        {
            get
            {
                // File.Exists is false for directories and for missing targets, so both get
                // DateTime(0) instead of a FileInfo lookup.
                String targetPath = TargetPath;
                if (!File.Exists(targetPath))
                    return new DateTime(0);

                System.IO.FileInfo info = new System.IO.FileInfo(targetPath);
                return info.LastWriteTime;
            }
        }

        public virtual Guid UniqueID
        {
            get
            {
                // Only a non-empty GUID is cached. When the target is not a container, cannot be
                // read or holds no ID, Guid.Empty is returned, and the container is probed again
                // on the next read.
                if (m_UniqueID != Guid.Empty)
                    return m_UniqueID;
                if (PeldavelInterop.ZipContainer.IsZipContainer(TargetPath))
                {
                    try
                    {
                        using (PeldavelInterop.ZipContainer zip = new PeldavelInterop.ZipContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                        {
                            m_UniqueID = zip.GetGUIDMetadata(PeldavelInterop.MetadataProperty.UniqueID);
                            zip.Close();
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }
                return m_UniqueID;
            }
        }

        /// <summary>
        /// Read fresh from the container on every access, and null when the target is not a
        /// container or throws InvalidDataException. Assigning a value only raises the change
        /// notification.
        /// </summary>
        public MultiLanguageString Keywords
        {
            get
            {
                if (PeldavelInterop.ZipContainer.IsZipContainer(TargetPath))
                {
                    try
                    {
                        using (PeldavelInterop.ZipContainer zip = new PeldavelInterop.ZipContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                        {
                            MultiLanguageString keywords = zip.GetMultiLanguageStringMetadata(PeldavelInterop.MetadataProperty.Keywords);
                            zip.Close();
                            return keywords;
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }
                return null;
            }
            set
            {
                NotifyPropertyChanged("Keywords");
            }
        }


        /// <summary>
        /// Reading opens the container each time and yields null for non-containers or unreadable
        /// data. A write is stored only for Fill assets, by opening the fill read-write; for other
        /// types, or when the fill throws InvalidDataException, only the notification is raised.
        /// </summary>
        public MultiLanguageString Titles
        {
            get
            {
                if (PeldavelInterop.ZipContainer.IsZipContainer(TargetPath))
                {
                    try
                    {
                        using (PeldavelInterop.ZipContainer zip = new PeldavelInterop.ZipContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                        {
                            MultiLanguageString titles = zip.GetMultiLanguageStringMetadata(PeldavelInterop.MetadataProperty.Titles);
                            zip.Close();
                            return titles;
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }
                return null;
            }
            set 
            {
                if (AssetType == AssetType.Fill)
                {
                    try
                    {
                        using (PeldavelInterop.FillContainer fill = new PeldavelInterop.FillContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadWrite))
                        {
                            fill.SetMultiLanguageStringMetadata(PeldavelInterop.MetadataProperty.Titles, value);
                            fill.Close();
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }
                NotifyPropertyChanged("Titles");
            }
        }

        /// <summary>
        /// Computed once and cached in m_Title until URI changes or Title is assigned. The order of
        /// choice is: the share name for a short UNC path, container titles in the app language for
        /// files, the shell display name for folders, the font name, and then the file name, with a
        /// .lnk losing its extension.
        /// </summary>
        public virtual string Title
        {
            get
            {
                if (m_Title == null)
                {
                    if (IsUNC)
                    {
                        string[] paths = Path.Split('\\');
                        // Splitting "\\server\share" gives "", "", "server", "share", four parts,
                        // so the share name is used; "\\server\share\docs" gives five parts and
                        // falls through to the rules below.
                        if (paths.Length < 5)  //servername\sharedfoldername\...\...\documents\...
                            m_Title = System.IO.Path.GetFileName(Path);
                    }
                    if (m_Title == null)
                    {
                        // The font name set here survives only in the final else branch, because
                        // container titles or a folder display name replace it.
                        if (Cyrofen.Utilities.FontUtils.IsFontFile(Path))
                        {
                            m_Title = Cyrofen.Utilities.FontUtils.GetFontName(Path);
                        }
                        MultiLanguageString title;
                        // Folders are excluded so that their name comes from the shell; a non-null
                        // Titles means the path is a readable container.
                        if (!(this is FileSystemFolder) && ((title = Titles) != null))
                        {
                            m_Title = title.GetLangString(Cyrofen.Utilities.AppBoxInfo.GetInstance().AppLangDir);
                        }
                        else if (Directory.Exists(Path))
                        {
                            NativeTypes.SHFILEINFO shfi = new NativeTypes.SHFILEINFO();
                            // SHGetFileInfo returns nonzero on success, having filled
                            // szDisplayName with the shell's name for the folder or drive.
                            if (NativeMethods.SHGetFileInfo(Path, 0, ref shfi, Marshal.SizeOf(typeof(NativeTypes.SHFILEINFO)), NativeTypes.SHGFI.DISPLAYNAME) != IntPtr.Zero)
                            {
                                m_Title = shfi.szDisplayName;

                                // Reading Title here does not start a recomputation, because
                                // m_Title is already set; the statement just strips the question
                                // marks from the display name stored above.
                                if (Path == System.IO.Path.GetPathRoot(Path)) //if this is a drive
                                {
                                    // Remove the question marks that surround the name...i.e "??D:\"
                                    m_Title = Title.Replace("?", "");
                                }
                            }
                        }
                        else
                        {
                            // m_Title is non-empty here only when the font branch set it. For
                            // example, "C:\Links\Report.lnk" becomes "Report", while
                            // "C:\Docs\a.txt" stays "a.txt".
                            if (m_Title == null || m_Title == "")
                            {
                                string extLink = System.IO.Path.GetExtension(Path);
                                if (extLink.Equals(".LNK", StringComparison.InvariantCultureIgnoreCase))
                                    m_Title = System.IO.Path.GetFileNameWithoutExtension(Path);
                                else
                                    m_Title = System.IO.Path.GetFileName(Path);
                            }

                            // Reached when GetFileName returns empty, as for a path ending in a
                            // separator; DirectoryInfo.Name then supplies the last folder name.
                            if (m_Title == null || m_Title == "")
                            {
                                DirectoryInfo directoryInfo = new DirectoryInfo(Path);
                                m_Title = directoryInfo.Name.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                            }
                        }
                    }

                    // Last resort, used for example when the shell display-name lookup for a
                    // folder failed.
                    if (m_Title == null || m_Title == "")
                    {
                        // Set title to the file's name...
                        m_Title = System.IO.Path.GetFileName(Path);
                    }
                }
                return m_Title;
            }
            set
            {
                m_Title = value;
                NotifyPropertyChanged("Title");
            }
        }


        public virtual AssetType AssetType
        {
            get
            {
                if (m_AssetType != AssetType.Unknown)
                    return m_AssetType;

                // The result is worked out on each read and not cached. A shortcut is classed by
                // its target's extension, so "Photo.lnk" pointing at "x.png" is a Photo.
                string ext = System.IO.Path.GetExtension(URI);
                if (ext.Equals(".LNK", StringComparison.InvariantCultureIgnoreCase))
                    ext = System.IO.Path.GetExtension(TargetPath);

                foreach (AssetStringAndType i in m_AssetTypeLookup)
                {
                    if (i.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return i.Type;
                    }
                }

                // Runs only after the table found no match, so an extension listed there, such as
                // .CDR, is never classed as a font; the filter lists are consulted last.
                if (Cyrofen.Utilities.FontUtils.IsFontFile(URI))
                    return AssetType.Font;
                if (Cyrofen.Utilities.FiltersINI.BitmapFormats.Contains(ext, StringComparer.InvariantCultureIgnoreCase))
                    return AssetType.Photo;
                if (Cyrofen.Utilities.FiltersINI.VectorFormats.Contains(ext, StringComparer.InvariantCultureIgnoreCase))
                    return AssetType.Vector;

                return AssetType.Unknown;
            }
            set
            {
                m_AssetType = value;
            }
        }

        public virtual AssetSubType AssetSubType
        {
            get
            {
                if (m_AssetSubType != null)
                    return (AssetSubType)m_AssetSubType;

                // None is stored before the fill is opened, so a container that is missing,
                // unreadable or of an unlisted fill type is cached as None and not reopened.
                m_AssetSubType = AssetSubType.None;

                // Only Fill assets are opened; for every other type the subtype stays None.
                if (AssetType == AssetType.Fill)
                {
                    try
                    {
                        using (PeldavelInterop.FillContainer fill = new PeldavelInterop.FillContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                        {
                            switch (fill.Type)
                            {
                                case PeldavelInterop.FillType.fillTypeBitmap:
                                    m_AssetSubType = AssetSubType.BitmapFill;
                                    break;

                                case PeldavelInterop.FillType.fillTypeVector:
                                    m_AssetSubType = AssetSubType.VectorFill;                                                                                
                                    break;

                                case PeldavelInterop.FillType.fillTypeFountain:
                                    m_AssetSubType = AssetSubType.FountainFill;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }

                return (AssetSubType)m_AssetSubType;
            }
            set
            {
                m_AssetSubType = value;
            }
        }

        public virtual string FileName
        {
            get
            {
                // A root such as "C:\" has no file name, so the Title, the shell display name,
                // stands in for it.
                string file = System.IO.Path.GetFileName(URI);
                if (String.IsNullOrEmpty(file))
                    file = Title;
                return file;
            }
            set
            {
                // A shortcut keeps its extension, so passing "Report" for "Old.lnk" renames it to
                // "Report.LNK". A name equal to the current one returns before touching the disk.
                string ext = System.IO.Path.GetExtension(Path);
                if (ext.Equals(".LNK", StringComparison.InvariantCultureIgnoreCase))
                    value += ".LNK";
                if (System.IO.Path.GetFileName(URI) == value)
                    return;

                string dir = System.IO.Path.GetDirectoryName(Path);
                // The helper's result, built from the current directory and the requested name, is
                // used as the full destination path of the move.
                string name = Cyrofen.Utilities.FileUtils.GetUniqueName(dir, value);

                // Stays false when the path exists as neither a file nor a directory; the item
                // then keeps its old path and ID.
                bool fFileOp = false;

                if (File.Exists(Path)) //it's a file
                {
                    File.Move(Path, name);
                    fFileOp = true;
                }
                else if (Directory.Exists(Path)) //it's a directory
                {
                    Directory.Move(Path, name);
                    fFileOp = true;
                }

                if (fFileOp)
                {
                    // Assigning Path clears the cached title and raises the Path and Title
                    // notifications; ProviderItemID is kept equal to the path, as in the
                    // constructor.
                    Path = name;
                    ProviderItemID = Path;
                    if (AssetType == AssetType.Fill)
                    {
                        // A renamed fill also gets the new base name as its title in the app
                        // language. Titles is null when the container cannot be read, and the
                        // titles are then left alone.
                        MultiLanguageString title = Titles;
                        if (title != null)
                        {
                            title.SetLangString(Cyrofen.Utilities.AppBoxInfo.GetInstance().AppLangDir, System.IO.Path.GetFileNameWithoutExtension(value));
                            Titles = title;
                        }
                    }
                }

            }
        }
        
        public virtual long FileSize
        {
            get
            {
                String targetPath = TargetPath;
                // -1 stands for a missing target or a directory; OnTransfer passes this value
                // straight into its progress reports.
                if (!File.Exists(targetPath))
                    return -1;

                System.IO.FileInfo info = new System.IO.FileInfo(targetPath);
                return info.Length;
            }
        }

        #endregion

        /// <summary>
        /// Raised by ClearImageMemory and lowered at the start of each Thumbnail read; the loaders
        /// check it between steps, so a cleared item stops loading.
        /// </summary>
        private bool CancelLoadBitmap { get; set; }

        public virtual object Thumbnail
        {
            get
            {
                Logger.Log("Get thumbnail - Start - " + TargetPath);
                CancelLoadBitmap = false;

                // Once a real image or the NoThumb placeholder is stored, it is returned directly,
                // with the STA result preferred.
                if (IsRealThumbLoaded)
                {
                    Logger.Log("Get thumbnail - End - " + TargetPath);
                    return (m_STAThumbnail != null) ? m_STAThumbnail : m_Thumbnail;
                }

                // An unavailable path yields null and starts no load.
                if (!IsPathAvailable)
                    return null;

                // Each read before a real thumbnail exists retries the synchronous load; no second
                // STA thread starts, because m_Thumbnail already holds the placeholder by then.
                if (!m_bLoadingRealThumb && !CancelLoadBitmap)
                {
                    String targetPath = TargetPath;

                    m_bLoadingRealThumb = true;

                    // Runs synchronously on the caller's thread; on success it fills m_Thumbnail
                    // and marks the real thumbnail as loaded.
                    LoadThumbMTA(targetPath);

                    // if no thumb was found yet, show the empty thumb and load an icon on an STA thread
                    if (m_Thumbnail == null)
                    {
                        // Only a read that finds m_Thumbnail empty installs the frozen EmptyThumb
                        // placeholder and starts the STA thread; later reads see a non-null
                        // m_Thumbnail and skip this block.
                        BitmapImage bmpImage = new BitmapImage(new Uri("pack://application:,,,/Providers;component/EmptyThumb.png", UriKind.Absolute));
                        m_bShowingEmptyThumb = true;
                        bmpImage.Freeze();
                        m_Thumbnail = bmpImage;

                        if (!CancelLoadBitmap)
                        {
                            //NOTE: COM components like IExtractIcon do not support multithreaded empartment (MTA), 
                            //they must be in single threaded apartment (STA) thread.    
                            Thread loadSTAThread = new Thread(() => { LoadThumbSTA(targetPath); });
                            loadSTAThread.SetApartmentState(ApartmentState.STA);
                            // The thread is not awaited. When it finishes it raises a Thumbnail
                            // change, and the next read then returns m_STAThumbnail.
                            loadSTAThread.Start();
                        }
                    }

                    if (m_Thumbnail != null || CancelLoadBitmap)
                    {
                        m_bLoadingRealThumb = false;
                    }
                }

                Logger.Log("Get thumbnail - End - " + TargetPath);
                return m_Thumbnail;
            }
        }


        /// <summary>
        /// Opens the item's target container read-only and decodes its 256 by 256 thumbnail stream
        /// into a frozen BitmapImage. OnLoad caching reads the whole stream during EndInit, so the
        /// image stays valid after the using blocks dispose the stream and the container. Returns
        /// null when the container has no thumbnail or throws InvalidDataException.
        /// </summary>
        public object ReadThumbnailFromZip(string targetPath)
        {
            try
            {
                using (PeldavelInterop.ZipContainer zip = new PeldavelInterop.ZipContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                {
                    BitmapImage image = null;
                    using (Stream thumbStream = zip.GetThumbnail(256, 256))
                    {
                        if (thumbStream != null)
                        {
                            image = new BitmapImage();
                            image.BeginInit();
                            image.StreamSource = thumbStream;
                            image.DecodePixelWidth = 256;
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.EndInit();
                            image.Freeze();
                        }
                    }
                    zip.Close();
                    return image;
                }
            }
            catch (System.IO.InvalidDataException)
            {
            }
            return null;
        }

        public virtual object TiledPreview
        {
            get
            {
                // Fill assets get a 400-pixel-wide preview that is decoded once and cached until
                // ClearImageMemory. Other types, and fills that throw InvalidDataException, fall
                // back to Thumbnail.
                if (this.AssetType == AssetType.Fill)
                {                   
                    try
                    {
                        if(this.m_TiledPreviewImage == null)
                        {
                            using (PeldavelInterop.FillContainer fill = new PeldavelInterop.FillContainer(TargetPath, PeldavelInterop.ZipFileOpenMode.ReadOnly))
                            {
                                using (Stream tiledPreviewStream = fill.GetImageForTiledPreview(400, 200)) //we request 200 pixel height because we need odd multiple of pixels for tiled panel
                                {
                                    this.m_TiledPreviewImage = new BitmapImage();
                                    m_TiledPreviewImage.BeginInit();
                                    m_TiledPreviewImage.StreamSource = tiledPreviewStream;
                                    m_TiledPreviewImage.DecodePixelWidth = 400;
                                    m_TiledPreviewImage.CacheOption = BitmapCacheOption.OnLoad;
                                    m_TiledPreviewImage.EndInit();
                                    m_TiledPreviewImage.Freeze();
                                }
                                fill.Close();
                            }
                        }
                        return this.m_TiledPreviewImage;
                    }
                    catch (System.IO.InvalidDataException)
                    {
                    }
                }

                return Thumbnail; 
            }
        }

        private bool IsRealThumbLoaded
        {
            get { return m_bRealThumbLoaded; }
            set { m_bRealThumbLoaded = value; }
        }

        public bool ShowingNoImageThumb { get { return m_bShowingNoImageThumb; } }

        public bool ShowingEmptyThumb { get { return m_bShowingEmptyThumb; } }

        private bool IsPathAvailable
        {
            get 
            { 
                if (IsRootUNCPath)
                    return true;
                // GetDirectoryRoot gives "C:\" for "C:\Docs\a.txt" and returns a drive root
                // unchanged, and such a root counts as available. Otherwise the root must exist
                // and the path must exist as a file or a folder.
                String dir = Directory.GetDirectoryRoot(Path);
                if(dir == Path)
                    return true;  //the path is a root directory
                return Directory.Exists(dir) && (File.Exists(Path) || Directory.Exists(Path));
            }
        }

        /// <summary>
        /// Tries the sources in order and stops at the first image: the drives icon for a root UNC
        /// path, the container's own thumbnail, the shell thumbnail interfaces under the shared
        /// lock, and then shell icons. Any exception is swallowed and leaves m_Thumbnail untouched,
        /// so the getter falls back to the placeholder and the STA thread.
        /// </summary>
        private void LoadThumbMTA(String targetPath)
        {
            try
            {
                if (!CancelLoadBitmap)
                {
                    bool isOnWinVista = (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0);
                    bool isOnWinXP = (Environment.OSVersion.Version.Major < 6);

                    // On the OS versions checked here, font files get no synchronous thumbnail at
                    // all and are left to the STA loader.
                    if ((isOnWinVista || isOnWinXP) && FontUtils.IsFontFile(targetPath))
                    {
                        return;
                    }

                    ImageSource img = null;

                    if (IsRootUNCPath)
                    {
                        img = LoadRootUNCThumb();
                    }
                    //check if this is a .Zip container to retrieve normal thumbnail                        
                    if (img == null && ZipContainer.IsZipContainer(targetPath))
                    {
                        img = ReadThumbnailFromZip(targetPath) as ImageSource;
                    }

                    if (img == null)
                    {
                        lock (m_IOReadLock)     // lock for get thumbnail only, NOT icon
                        {
                            img = LoadThumbFromThumbnailInterfaces(targetPath);
                        }
                    }

                    if (img == null)
                    {
                        img = LoadThumbFromIconInterfaces(targetPath);
                    }

                    if (img != null)
                    {
                        // Freezing lets the image be used from other threads; both placeholder
                        // flags are then switched off.
                        img.Freeze();

                        SetThumbnailForTray(img as BitmapSource);

                        m_Thumbnail = img;

                        m_bShowingEmptyThumb = false;
                        m_bShowingNoImageThumb = false;
                        IsRealThumbLoaded = true;

                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks only for real thumbnails. On major version 6 and above it tries
        /// IShellItemImageFactory, then a temp copy for system fonts, then IThumbnailProvider; on
        /// any version IExtractImage comes last. It returns null as soon as the cancel flag is seen
        /// between steps.
        /// </summary>
        private ImageSource LoadThumbFromThumbnailInterfaces(String targetPath)
        {
            if (CancelLoadBitmap)
                return null;

            ImageSource img = null;

            // only use IShellItemImageFactory for Windows Vista or above
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // get real thumbnail                            
                NativeTypes.SIIGBF inFlags = NativeTypes.SIIGBF.SIIGBF_THUMBNAILONLY;
                if (Directory.Exists(targetPath))
                {
                    // for folders, only take thumbnails the shell already has cached
                    inFlags |= NativeTypes.SIIGBF.SIIGBF_INCACHEONLY;
                }
                img = ShellInterop.Shell.GetThumbnailFromIShellItemImageFactory(targetPath, (int)inFlags);
                if (CancelLoadBitmap)
                    return null;

                if (img == null && System.IO.Path.GetDirectoryName(this.Path) == kSystemFontFolder)
                {                  
                    // the shell may fail on fonts in the system font folder, so get the thumb from a temporary copy
                    // and then delete the copied font
                    string copiedFontPathToGetThumb = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(targetPath));
                    // File.Copy throws if a file with the same name is already in the temp folder.
                    // The exception ends the whole MTA load through its catch; the temp copy is
                    // deleted even if the shell call throws.
                    System.IO.File.Copy(targetPath, copiedFontPathToGetThumb);
                    try
                    {
                        img = ShellInterop.Shell.GetThumbnailFromIShellItemImageFactory(copiedFontPathToGetThumb, (int)inFlags);
                    }
                    finally
                    {
                        System.IO.File.Delete(copiedFontPathToGetThumb);
                    }
                }

                if (CancelLoadBitmap)
                    return null;

                if (img == null)
                {
                    img = ShellInterop.Shell.GetThumbnailFromIThumbnailProvider(targetPath);
                }
            }

            if (img == null)
            {
                if (CancelLoadBitmap)
                    return null;

                img = ShellInterop.Shell.GetThumbnailFromIExtractImage(targetPath);
            }

            return img;
        }

        /// <summary>
        /// Types in the skip list get null here, so those items end up with the STA icon or
        /// NoThumb. Other types first ask IShellItemImageFactory for an icon only, then fall back
        /// to the shell image list at jumbo size on version 6 and above, extra large below that.
        /// </summary>
        private ImageSource LoadThumbFromIconInterfaces(String targetPath)
        {
            //skip thumbnails from icons for asset types that carry their own thumbnails
            if ((AssetType == AssetType.Template) || (AssetType == AssetType.Vector) ||
               (AssetType == AssetType.PhotoObject) || (AssetType == AssetType.VectorPattern) || (AssetType == AssetType.BitmapPattern))
                return null;

            if (CancelLoadBitmap)
                return null;

            ImageSource img = null;
            // only use IShellItemImageFactory for Windows Vista or above
            if (Environment.OSVersion.Version.Major >= 6)
            {
                img = ShellInterop.Shell.GetThumbnailFromIShellItemImageFactory(targetPath, (int)NativeTypes.SIIGBF.SIIGBF_ICONONLY);
            }

            if (CancelLoadBitmap)
                return null;

            if (img == null)
            {
                NativeTypes.SHIL shilSize = (Environment.OSVersion.Version.Major >= 6) ? NativeTypes.SHIL.SHIL_JUMBO : NativeTypes.SHIL.SHIL_EXTRALARGE;
                int nIconIndex = ShellUtils.GetFolderIconIndex(targetPath);
                img = ShellUtils.GetFolderIcon(nIconIndex, shilSize);
            }

            return img;
        }

        /// <summary>
        /// Runs on its own STA thread started by the Thumbnail getter. Unless the load is cancelled
        /// or an exception occurs, it always stores an image: the shell icon, a resized shell image
        /// for fonts on version 6.0, or else the NoThumb resource. It then raises the Thumbnail
        /// notification from this background thread, so the getter returns the new image.
        /// </summary>
        private void LoadThumbSTA(String targetPath)
        {
            try
            {
                if (!CancelLoadBitmap)
                {
                    m_bShowingEmptyThumb = false;
                    m_bShowingNoImageThumb = false;

                    BitmapSource img = null;

                    // on Windows Vista, use GetImage for font files
                    if (Environment.OSVersion.Version.Major == 6
                        && Environment.OSVersion.Version.Minor == 0
                        && FontUtils.IsFontFile(Path))
                    {
                        img = (BitmapSource)ShellInterop.Shell.GetThumbnailFromIShellItemImageFactory(targetPath, (int)NativeTypes.SIIGBF.SIIGBF_RESIZETOFIT);
                    }
                    // otherwise get small icon                            
                    else
                    {
                        img = (BitmapSource)ShellInterop.Shell.GetThumbnailFromIExtractIcon(targetPath);
                    }

                    if (img == null)
                    {
                        // Falling back to NoThumb still counts as loaded, so the getter stops
                        // retrying and ShowingNoImageThumb reports true.
                        img = new BitmapImage(new Uri("pack://application:,,,/Providers;component/NoThumb.png", UriKind.Absolute));
                        m_bShowingNoImageThumb = true;
                    }

                    img.Freeze();
                    SetThumbnailForTray(img);
                    m_STAThumbnail = img;
                    m_bRealThumbLoaded = true;

                    NotifyPropertyChanged("Thumbnail");
                }
            }
            catch (Exception)
            {
            }

            // Cleared after the catch, so an exception in a shell call cannot leave the flag set.
            m_bLoadingRealThumb = false;
        }

        /// <summary>
        /// A server root is shown with the icon of the Drives special folder, at jumbo size on
        /// version 6 and above and extra large otherwise.
        /// </summary>
        public ImageSource LoadRootUNCThumb()
        {
            int nIconIndex = ShellUtils.GetFolderIconIndex(NativeTypes.CSIDL.DRIVES);
            return ShellUtils.GetFolderIcon(nIconIndex, (Environment.OSVersion.Version.Major >= 6) ? NativeTypes.SHIL.SHIL_JUMBO : NativeTypes.SHIL.SHIL_EXTRALARGE);
        }

        /// <summary>
        /// Prefers the full image, so non-image files and failed decodes show the thumbnail
        /// instead.
        /// </summary>
        public virtual object Composite
        {
            get{    return (FullImage != null) ? FullImage : Thumbnail;}
        }

        public virtual object FullImage
        {
            get
            {
                if (m_FullImage == null)
                {
                    try
                    {
                        String targetPath = TargetPath;
                        string ext = System.IO.Path.GetExtension(targetPath);

                        // Ensure that this file is a valid image format. Otherwise immediately return null
                        bool IsImageFile = 
                            ((String.Compare(ext, ".jpg", true) == 0) || 
                            (String.Compare(ext, ".jpeg", true) == 0) || 
                            (String.Compare(ext, ".png", true) == 0) || 
                            (String.Compare(ext, ".bmp", true) == 0) ||
                            (String.Compare(ext, ".tif", true) == 0) ||
                            (String.Compare(ext, ".tiff", true) == 0) ||
                            (String.Compare(ext, ".gif", true) == 0) ||
                            (String.Compare(ext, ".ico", true) == 0));

                        // Only these raster extensions are decoded; anything else returns null
                        // without caching, so each read checks the extension again.
                        if (!IsImageFile)
                        {
                            return null;
                        }

                        // this method is synchronous, so it should be more efficient to use ReadAllBytes
                        byte[] buffer = File.ReadAllBytes(targetPath);

				    	// The bytes are read once and reused if the image has to be decoded a
				    	// second time at a smaller size.
				    	BitmapImage bmpImg = new BitmapImage();
			    		bmpImg.BeginInit();
		    			bmpImg.StreamSource = new MemoryStream(buffer);
						bmpImg.EndInit();
					    bmpImg.Freeze();

                        // Setting only DecodePixelHeight keeps the aspect ratio, so a 3000 by 2000
                        // photo decodes to 1350 by 900; images at most 900 pixels tall keep the
                        // first decode.
                        if (bmpImg.PixelHeight > 900)
                        {
                            // resize bitmap
                            bmpImg = new BitmapImage();
                            bmpImg.BeginInit();
                            bmpImg.DecodePixelHeight = 900;                            
                            bmpImg.StreamSource = new MemoryStream(buffer);
                            bmpImg.EndInit();
                            bmpImg.Freeze();
                        }

                        // Any failure in reading or decoding skips this line and leaves
                        // m_FullImage null, so the next read tries again.
                        m_FullImage = bmpImg;
                    }
					catch
					{
					}
				}

                return m_FullImage;
            }
        }

        /// <summary>
        /// Only items that belong to a tray keep a copy. The image is encoded as JPEG into a memory
        /// stream, which is rewound to the start for whoever saves it; each call replaces the
        /// previous stream.
        /// </summary>
        public void SetThumbnailForTray(BitmapSource bmpSrc)
        {
            if (OwningTray == null)
                return;

            Stream stream = new MemoryStream();
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmpSrc));
            encoder.Save(stream);
            stream.Position = 0;

            ThumbToSaveToTray = stream;
        }

        /// <summary>
        /// Raising the cancel flag makes any loader step still running return early. Because
        /// m_Thumbnail is cleared, the next Thumbnail read lowers the flag and starts a fresh load,
        /// including a new STA thread if needed.
        /// </summary>
        public virtual void ClearImageMemory()
        {
            CancelLoadBitmap = true;
            m_Thumbnail = null;
            m_FullImage = null;
            m_STAThumbnail = null;       
            ThumbToSaveToTray = null;
            m_bShowingNoImageThumb = false;
            m_bShowingEmptyThumb = true;
            m_bRealThumbLoaded = false;
            m_TiledPreviewImage = null;
        }

        public virtual void GetProperties(ref ItemProperties props)
        {
        }

        public virtual bool ModifyProperties(ItemProperties props)
        {
            return false;
        }

        // Return true if the transfer succeeded
        public virtual bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove)
        {
            if (context.CancellationPending)
                return false;

            bool bSuccess = false;
            try
            {
                context.Progress(target, this, 0, 0);

                bSuccess = target.OnTransferFile(context, this, Path);
                context.Progress(target, this, FileSize, FileSize);
                if (bSuccess && bMove && !context.IsPreparing)
                {
                    File.Delete(Path);
                }
            }
            catch (Exception ex)
            {
                context.OnError(ex.Message);
                bSuccess = false;
            }

            return bSuccess;
        }
        #region [BEGIN] Property definitions added for 19.2
        public virtual string AssetClass { get; set; }

        public virtual string CurrencyCode { get; set; }

        public virtual double List_Price { get; set; }

        public virtual string List_Price_Formatted { get; set; }

        public virtual double Sale_Price { get; set; }

        public virtual string Sale_Price_Formatted { get; set; }

        public virtual string Price_Formatted { get { return null; } }

        public virtual bool IsPurchased
        {
            get { return m_isPurchased; }
            set { m_isPurchased = value; NotifyPropertyChanged("IsPurchased"); }
        }

        public virtual string ShortDescription { get; set; }

        public virtual string adImage { get; set; }

        public virtual string adTitle { get; set; }

        public virtual bool IsInstalled
        {
            get { return m_isInstalled; }
            set { m_isInstalled = value; NotifyPropertyChanged("IsInstalled"); }
        }

        public virtual bool IsDownloaded
        {
            get { return m_isDownloaded; }
            set { m_isDownloaded = value; NotifyPropertyChanged("IsDownloaded"); }
        }

        public virtual bool NeedUpdate
        {
            get { return m_needUpdate; }
            set { m_needUpdate = value; NotifyPropertyChanged("NeedUpdate"); }
        }

        public virtual Dictionary<string, object> Metadata { get; set; }

        #endregion
    }
}
