/*
 * Models one item offered by a provider, holding its catalogue data, pricing, counters and image
 * URLs, and turning them into images and downloaded files on demand. Counter and status setters
 * raise property-change notifications. Download state is read from disk: IsDownloaded checks for a
 * file at the provider's local path, and for extensions IsInstalled and NeedUpdate build on it.
 * The thumbnail is fetched in order from a cached file, the owning tray, then SmallImageUrl,
 * buffered in memory and kept in m_Thumbnail; Composite and TiledPreview prefer cached paths and
 * URLs before falling back to it. OnTransfer downloads LargeImageUrl to a temporary file and hands
 * that file to the transfer target.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Cyrofen.Utilities;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using PeldavelInterop;

namespace Providers
{
    public class WebItem : PropertyChangeNotifier, ISearchResultItem, ITransferSource
    {
        private int m_nTotalApplies;
        private int m_nTotalFavorites;
        private int m_nVotes;
        private int m_nUserVote;
        private bool m_bIsUserFavorite;
        private bool m_isPurchased;
        private bool m_isInstalled;
        private bool m_isDownloaded;
        private bool m_needUpdate;
        /// <summary>
        /// Decoded thumbnail; null means not loaded yet or cleared by ClearImageMemory. The generic
        /// fallback image is never stored here, so a failed load is tried again on the next read.
        /// </summary>
        protected object m_Thumbnail = null;
        /// <summary>
        /// Thumbnail bytes fetched from somewhere other than the tray, held for saving to the
        /// owning tray; written only through the copying setter or cleared.
        /// </summary>
        private Stream m_ThumbToSaveToTray = null;

        protected IProvider ProviderInstance { get; set; }
        public virtual Guid ProviderID { get; private set; }
        public virtual string ProviderItemID { get; set; }
        public virtual string Title { get; set; }
        public virtual string Description { get; set; }
        public virtual string FileName { get; set; }
        public virtual Guid UniqueID { get; set; }
        public virtual string FeatureEntitlementID { get; set; }
        public virtual string PromotionText { get; set; }
        public virtual string WebsiteUrl { get; set; }
        public virtual string SmallImageUrl { get; set; }
        public virtual string LargeImageUrl { get; set; }
        public virtual string PreviewImageUrl { get; set; }
        public virtual Uri DetailedInfoURL { get; set; }
        /// <summary>
        /// Always -1 here, and OnTransfer passes it as both position and size in its
        /// preparing-phase progress report.
        /// </summary>
        public virtual long FileSize { get { return -1; } }

        public virtual int Badge { get; set; }

        public virtual bool IsComp { get; set; }
        public virtual AssetType AssetType { get; set; }
        public virtual AssetSubType AssetSubType { get; set; }
        public virtual DateTime DateTime { get; set; }
        public virtual string ParentFolderID { get; set; }
        public virtual MultiLanguageString Keywords { get; set; }
        public virtual MultiLanguageString Titles { get; set; }
        public virtual object FullImage { get { return null; } }
        public virtual List<Tuple<string, string>> UnknownAttributes { get; set; }
        public virtual string OwningTray { get; set; }
        public virtual Guid OwningTrayItemID { get; set; }
        public virtual string URI { get; set; }
        public virtual string CachedSmallImagePath { get; set; }    // local cache path
        public virtual string CachedLargeImagePath { get; set; }    // local cache path
        public virtual string CachedPreviewImagePath { get; set; }  // local cache path
        public virtual string OwnerNickname { get; set; }

        public virtual int TotalNumberApplies
        {
            get { return m_nTotalApplies; }
            set
            {
                m_nTotalApplies = value;
                NotifyPropertyChanged("TotalNumberApplies");
            }
        }
        public virtual int TotalNumberFavorites
        {
            get { return m_nTotalFavorites; }
            set
            {
                m_nTotalFavorites = value;
                NotifyPropertyChanged("TotalNumberFavorites");
            }
        }

        public virtual int TotalNumberVotes
        {
            get { return m_nVotes; }
            set
            {
                m_nVotes = value;
                NotifyPropertyChanged("TotalNumberVotes");
            }
        }

        public virtual int UserVote
        {
            get { return m_nUserVote; }
            set
            {
                m_nUserVote = value;
                NotifyPropertyChanged("UserVote");
            }
        }

        public virtual void ResetTotalNumberVotes()
        {
            // Removes this user's vote from the total: a total of 10 with UserVote 1 becomes 9,
            // and with UserVote -1 becomes 11. UserVote itself stays the same, so a second call
            // subtracts the vote again.
            TotalNumberVotes = TotalNumberVotes + (m_nUserVote * -1);
        }

        public virtual bool IsUserFavorite
        {
            get { return m_bIsUserFavorite; }
            set
            {
                m_bIsUserFavorite = value;
                NotifyPropertyChanged("IsUserFavorite");
            }
        }

        public virtual string AssetClass { get; set; }
        public virtual string CurrencyCode { get; set; }
        public virtual double List_Price { get; set; }
        public virtual string List_Price_Formatted { get; set; }
        public virtual double Sale_Price { get; set; }
        public virtual string Sale_Price_Formatted { get; set; }
        /// <summary>
        /// The sale string wins whenever it is non-empty; with list "$10" and sale "" the result is
        /// "$10".
        /// </summary>
        public virtual string Price_Formatted { get { if (string.IsNullOrEmpty(Sale_Price_Formatted)) { return List_Price_Formatted; } else { return Sale_Price_Formatted; } } }
        
        public virtual bool IsPurchased 
        { 
            get {
                return m_isPurchased; 
            }
            set
            {
                m_isPurchased = value;
                NotifyPropertyChanged("IsPurchased"); 
            }
        }
        public virtual string ShortDescription { get; set; }
        public virtual string adImage { get; set; }
        public virtual string adTitle { get; set; }
        public virtual Dictionary<string, object> Metadata { get; set; }

        public virtual bool IsInstalled
        {
            get
            {
                // For extensions the stored flag is ignored and the answer is whether the file is
                // on disk; other asset types return the value last set.
                if (this.AssetType == AssetType.Extension) return this.IsDownloaded;
                return m_isInstalled;
            }
            set
            {
                m_isInstalled = value;
                NotifyPropertyChanged("IsInstalled");
            }
        }

        public virtual bool IsDownloaded
        {
            get
            {
                // A content pack counts as downloaded when either the file at the local path or an
                // .xml file with the same base name in the same directory exists, e.g. pack.zip or
                // pack.xml beside it.
                if (this.AssetType == AssetType.ContentPack)
                {
                    if (File.Exists(ProviderInstance.GetLocalPath(new WebItemViewModel(null, this))))
                        return true;

                    string filePath = ProviderInstance.GetLocalPath(new WebItemViewModel(null, this));
                    string bodyFileName = Path.GetFileNameWithoutExtension(filePath) + ".xml";
                    return File.Exists(Path.Combine(Path.GetDirectoryName(filePath), bodyFileName));
                }
                else
                    return File.Exists(ProviderInstance.GetLocalPath(new WebItemViewModel(null, this)));
            }
            set
            {
                m_isDownloaded = value;
                NotifyPropertyChanged("IsDownloaded");
            }
        }

        public virtual bool NeedUpdate
        {
            get
            {
                // Only extensions present on disk are checked: the local file is opened as a zip
                // and compared with the version stored in Metadata; otherwise the value last set
                // or computed is returned.
                if (this.AssetType == AssetType.Extension && IsDownloaded)
                {
                    string extensionPath = ProviderInstance.GetLocalPath(new WebItemViewModel(null, this));
                    try
                    {
                        using (ZipContainer container = new ZipContainer(extensionPath))
                        {
                            // The "ipp_assetVersion" entry must exist and hold a string, since
                            // only InvalidDataException from a bad archive is caught; that case
                            // leaves m_needUpdate unchanged.
                            m_needUpdate = container.IsVersionOlderThan((string)this.Metadata["ipp_assetVersion"]);

                            container.Close();
                        }
                    }
                    catch (InvalidDataException)
                    {
                    }
                }

                return m_needUpdate;
            }
            set
            {
                m_needUpdate = value;
                NotifyPropertyChanged("NeedUpdate");
            }
        }

        public WebItem(IProvider provider, string providerItemID, string title, AssetType assetType, string description,
            string uri, string largeImageUrl, string smallImageUrl, string fileName,
            bool bIsComp = true, int badge = 0)
        {
            // provider must not be null, because its Guid is read on the next line.
            ProviderInstance = provider;
            ProviderID = provider.Guid;
            ProviderItemID = providerItemID;
            Title = title;
            // Empty descriptions are stored as null so later code sees one form for "no
            // description".
            Description = string.IsNullOrEmpty(description) ? null : description;
            FileName = fileName;
            AssetType = assetType;
            WebsiteUrl = uri;
            SmallImageUrl = smallImageUrl;
            LargeImageUrl = largeImageUrl;
            IsComp = bIsComp;
            Badge = badge;
            // Goes through the setter, which stores null directly without copying.
            ThumbToSaveToTray = null;

            URI = uri;

            // These setters raise notifications only; IsDownloaded, and IsInstalled for
            // extensions, still answer from the disk afterwards.
            IsInstalled = IsDownloaded = false;
            NeedUpdate = false;
            Metadata = new Dictionary<string, object>();
        } // WebItem

        ~WebItem()
        {
        }

        protected override void OnDispose()
        {
            base.OnDispose();
        }

        /// <summary>
        /// Loads the Thumbnail into memory stream to free resources. Caller
        /// can later determine whether the resources are free and close the stream.
        /// </summary>
        public virtual object Thumbnail
        {
            get
            {
                Logger.Log("Get thumbnail - Start - " + Title);

                // Only a decoded image is cached; when the stream is missing or decoding throws, a
                // generic image is built and returned uncached on every read.
                if (m_Thumbnail == null)
                {
                    try
                    {
                        Stream stream = GetThumbnailStream();

                        if (stream != null)
                        {
                            var bm = new BitmapImage();
                            bm.BeginInit();
                            // Only the width is set, so the decoded height keeps the source aspect
                            // ratio while memory stays bounded.
                            bm.DecodePixelWidth = 256;
                            bm.StreamSource = stream;
                            bm.EndInit();

                            // A frozen bitmap is read-only and can be used from threads other than
                            // the one that created it.
                            bm.Freeze();

                            m_Thumbnail = bm;

                            if (!string.IsNullOrEmpty(CachedSmallImagePath))
                                Logger.Log("Get thumbnail - CachedSmallImagePath - " + Title + ", " + CachedSmallImagePath);
                            else if (OwningTray != null)
                                Logger.Log("Get thumbnail - From Tray - " + Title + ", " + OwningTray.ToString() + ", " + OwningTrayItemID.ToString());
                            else
                                Logger.Log("Get thumbnail - SmallImageUrl - " + Title + ", " + SmallImageUrl);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (m_Thumbnail == null)
                    {
                        // default generic thumbnail
                        string thumbSource = "pack://application:,,,/Providers;component/GenericFileThumb.png";
                        if (SmallImageUrl != null && SmallImageUrl.StartsWith("pack://"))
                        {
                            thumbSource = SmallImageUrl;
                        }

                        Logger.Log("Get thumbnail - From generic thumb - End - " + Title);

                        var genericBitmap = new BitmapImage(new Uri(thumbSource, UriKind.Absolute));
                        genericBitmap.Freeze();
                        return genericBitmap;
                    }
                }

                Logger.Log("Get thumbnail - End - " + Title);

                return m_Thumbnail;
            }
        }

        public virtual object TiledPreview
        {
            get
            {
                // Fills with a preview URL return the cached preview path if any, else the URL
                // when online or the thumbnail offline; every other item uses Composite.
                if (AssetType == AssetType.Fill && !string.IsNullOrEmpty(PreviewImageUrl))
                {
                    if (!string.IsNullOrEmpty(CachedPreviewImagePath))
                        return CachedPreviewImagePath;

                    return InternetMonitor.GetInstance().IsInternetConnected ? PreviewImageUrl : Thumbnail;
                }
                else
                    return Composite;
            }
        }

        public virtual object Composite
        {
            get
            {
                // Returns a path or URL string when one applies and the thumbnail image object
                // otherwise, so callers must accept both kinds.
                if (!string.IsNullOrEmpty(CachedLargeImagePath))
                {
                    Logger.Log("Get large preview - CachedLargeImagePath - " + Title + ", " + CachedLargeImagePath);
                    return CachedLargeImagePath;
                }
                else if (!string.IsNullOrEmpty(LargeImageUrl) && InternetMonitor.GetInstance().IsInternetConnected)
                {
                    Logger.Log("Get large preview - LargeImageUrl - " + Title + ", " + LargeImageUrl);
                    return LargeImageUrl;
                }

                return Thumbnail;
            }
        }

        // Returns a stream to the thumbnail image
        public virtual Stream GetThumbnailStream()
        {
            try
            {
                Stream stream = null;

                // CachedSmallImagePath must parse as an absolute URI; a relative string makes the
                // Uri constructor throw and the outer catch turns that into a null result.
                if (!string.IsNullOrEmpty(CachedSmallImagePath))
                {
                    var uri = new Uri(CachedSmallImagePath);
                    if (uri.IsFile && File.Exists(uri.LocalPath))
                    {
                        stream = new MemoryStream(File.ReadAllBytes(uri.LocalPath));
                    }
                }

                // Records whether the bytes came from the tray so they are not queued to be saved
                // back to it.
                var wereGettingItFromTheTray = false;

                if (stream == null && OwningTray != null)
                {
                    var tray = new Tray(OwningTray);
                    if (tray.Exists)
                    {
                        stream = tray.GetThumbnail(ProviderID, OwningTrayItemID);
                        wereGettingItFromTheTray = (stream != null);
                    }
                }

                if (stream == null && !string.IsNullOrEmpty(SmallImageUrl) && !SmallImageUrl.StartsWith("pack://") && InternetMonitor.GetInstance().IsInternetConnected)
                {
                    using (WebClient client = new WebClient())
                        stream = client.OpenRead(SmallImageUrl);
                }

                if (stream != null)
                {
                    // Copies into memory and closes the source, so the file, tray or network
                    // stream is released before returning; the caller gets a rewound MemoryStream.
                    var m = new MemoryStream();
                    try
                    {
                        stream.CopyTo(m);
                    }
                    finally
                    {
                        stream.Close();
                    }

                    m.Position = 0;
                    // Bytes from the cache file or the web are queued for saving only when the
                    // item belongs to a tray; the setter takes its own copy and rewinds m again.
                    if (!wereGettingItFromTheTray && OwningTray != null)
                    {
                        ThumbToSaveToTray = m;
                    }
                    return m;
                }

            }
            catch (Exception)
            {
            }

            return null;
        }

        public virtual Stream ThumbToSaveToTray 
        {
            get
            {
                return m_ThumbToSaveToTray;
            }
            set
            {
                // Deep-copy, so the stored stream is independent of the one passed in.
                if (value != null)
                {
                    // Copies from value's current position, then rewinds both streams to 0, so
                    // value must support seeking.
                    Stream ms = new MemoryStream();
                    value.CopyTo(ms);
                    ms.Position = 0;
                    value.Position = 0;
                    m_ThumbToSaveToTray = ms;
                }
                else
                {
                    m_ThumbToSaveToTray = value;
                }
            }
        }


        public virtual void ClearImageMemory()
        {
            // Clearing both fields makes the next Thumbnail read load and decode the stream again.
            m_Thumbnail = null;

            m_ThumbToSaveToTray = null;
        }

        public virtual void GetProperties(ref ItemProperties props)
        {
            props.Name = Title;
            props.Location = WebsiteUrl;
            props.Descr = Description;
            props.Provider = ProviderInstance.Title;
            props.SubFoldersCount = 0;
            props.SubFilesCount = 0;
            // Thumbnail always returns an object, either the cached bitmap or a generic one, so
            // its text form is written here.
            props.thumbnailUri = Thumbnail.ToString();
            props.AssetClass = AssetClass;
            props.CurrencyCode = CurrencyCode;
            props.List_Price = List_Price;
            props.List_Price_Formatted = List_Price_Formatted;
            props.Sale_Price = Sale_Price;
            props.Sale_Price_Formatted = Sale_Price_Formatted;
            props.IsPurchased = IsPurchased;
            props.ShortDescription = ShortDescription;
            props.adImage = adImage;
            props.adTitle = adTitle;
        }

        // returns true when the alterations got commited, false if not
        // throws an exception of something went wrong
        public virtual bool ModifyProperties(ItemProperties props)
        {
            // Base items reject every change; subclasses can use CommonModifyProperties for the
            // title.
            return false;
        }

        protected bool CommonModifyProperties(ItemProperties props)
        {
            bool bHandled = false;
            // Only a non-blank name that differs from Title is applied; the comparison is
            // case-sensitive, so "Photo" to "photo" counts as a change.
            if (!string.IsNullOrWhiteSpace(props.Name) && !(props.Name == Title))
            {
                Title = props.Name;
                bHandled = true;
            }

            return bHandled;
        }

        public virtual bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove)
        {
            if (context.CancellationPending) return false;

            bool bSucceeded = false;

            String tempFilename = string.Empty;
            try
            {
                // In the preparing phase the target is called with an empty file name and progress
                // is reported as complete using FileSize; no download happens.
                if (context.IsPreparing)
                {
                    bSucceeded = target.OnTransferFile(context, this, tempFilename);

                    context.Progress(target, this, FileSize, FileSize);
                }
                else
                {
                    Func<long, long, bool> progress = (pos, size) =>
                    {
                        return context.Progress(target, this, pos, size);
                    };

                    // progress start
                    context.Progress(target, this, 0, 0);

                    // We want to keep the item data as original as possible. Therefore we write
                    // to a temporary file first.
                    tempFilename = Path.GetTempFileName();

                    // The target sees the file only when the download succeeded; a failed download
                    // returns false without calling OnError.
                    if (Download(tempFilename, progress))
                    {
                        bSucceeded = target.OnTransferFile(context, this, tempFilename);
                    }

                    // A move removes the source only after the target accepted the file; the base
                    // Delete does nothing and reports false.
                    if (bSucceeded && bMove)
                        Delete();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the download or the target are reported through the context and
                // turned into a false result.
                context.OnError(ex.Message);
                bSucceeded = false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFilename))
                {
                    // Runs on every non-preparing path, success or failure, so the target has to
                    // finish with the file before OnTransferFile returns.
                    File.Delete(tempFilename);
                }
            }

            return bSucceeded;
        }

        protected virtual bool Download(string path, Func<long, long, bool> progress = null)
        {
            // Progress is not reported here; the file at path, such as the empty temp file, is
            // overwritten with LargeImageUrl's content, and any failure returns false.
            if (string.IsNullOrEmpty(LargeImageUrl))
                return false;

            try
            {
                WebClient wc = new WebClient();
                wc.DownloadFile(LargeImageUrl, path);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        protected virtual bool Delete()
        {
            return false;
        }
    }
} // namespace Providers
