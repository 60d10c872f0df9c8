using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using Cyrofen.Utilities;

//
//  base provider class that can be derived by other online providers
//

namespace Providers
{
  //
  //  BaseWebProvider
  //
  public abstract class BaseWebProvider : BaseProvider
  {
    //
    //  Unique identifier for this provider - online providers define themselves
    //
    public abstract override Guid Guid { get; }

    //
    //  Constructor
    //  Only derived classes should call this
    //
    public BaseWebProvider()
    {
      // Any change in the connection state discards the cached availability so it is checked
      // again.
      InternetMonitor.GetInstance().PropertyChanged +=
        new PropertyChangedEventHandler(InternetConnectionChanged);

      // The timer starts only after a failed check while online, and re-arms the check two seconds
      // later.
      m_ReCheckAvailablityTimer.Elapsed +=
        new ElapsedEventHandler(ReCheckAvailablityTimer);

      // Assigned through the virtual property, so it goes to the auto-property override declared
      // below.
      IsCheckingAvailability = false;
      // Must exist before GetLocalPathInfo is first called; it is keyed by ProviderItemID.
      _mapItemLocal = new Dictionary<string, string>();
    }

    //
    //  Availability
    //
    public abstract bool CheckAvailability();

    //
    //  Cached availability boolean
    //  Not all properties can and need to be checked for each provider before
    //  users interact with the provider - this is checked by the manager on
    //  a periodic basis - see the Initialize() method
    //
    protected bool? m_IsAvailable = null;
    /// <summary>
    /// Interval is in milliseconds, so 2000 means a two-second recheck delay; AutoReset is left on,
    /// so the handler stops it explicitly.
    /// </summary>
    private System.Timers.Timer m_ReCheckAvailablityTimer = 
      new System.Timers.Timer(2000);

    //
    //  General provider definitions
    //  Provide base implementation and overrides / accessors
    //
    public override bool IsRegisterable { get { return true; } }
    public override bool IsRevokeable { get { return true; } }

    public override bool RequiresInternet { get { return true; } }

    public override bool SupportsFixedNumberOfResults { get { return true; } }
    public virtual Uri DefaultContentBadge { get { return Icon; } }

    public override bool ShowProgressDialog { get { return true; } }

    /// <summary>
    /// Forces the next read of IsAvailable to start a fresh background check, without raising a
    /// change notification.
    /// </summary>
    public void ResetIsAvailable()
    {
      m_IsAvailable = null;
    }

    //
    //  Indicate whether search is initialized / available for use - for example
    //  can't do web search when we don't have connectivity
    //
    public override bool IsAvailable
    {
      get
      {
        //
        //  This doesn't need to be a query when the provider is created and
        //  cached - or (more importantly) takes time since we don't want
        //  to check availability when user clicks search tab for example
        //
        if (m_IsAvailable == null)
        {
          //
          //  It also shouldn't be checked twice - since we check each
          //  provider carefully for each call for library providers such
          //  as Content - check availability on a thread and then cache
          //
          lock (this)
          {
            // Checked again inside the lock so two readers cannot both start a check thread.
            if (m_IsAvailable == null)
            {
              //
              //  Set variables for next time
              //  It is set to false when checking. 
              //
              IsCheckingAvailability = true;
              // Readers see false while the check runs, and setting it non-null here stops further
              // threads from being started.
              m_IsAvailable = false;

              //
              //  Get availability on a background thread - keep in mind that 
              //  even a call to get this property will cause all callers 
              //  to block until thread returns (a property is not background 
              //  async when called - though it can be used to launch a background 
              //  async function call like CheckAvailability
              //
              Thread thread = 
                new Thread(new ParameterizedThreadStart(CheckAvailabilityOnBackground));
              // A background thread does not keep the process alive if the check hangs at
              // shutdown.
              thread.IsBackground = true;
              thread.Start(this);
            }
          }
        }

        //
        //  Return the boolean
        //
        return (bool)m_IsAvailable;
      }

      // Setting the value also stops the getter from starting a check until it is reset to null.
      set
      {
        //
        //  Set and invalidate dependant properties
        //
        m_IsAvailable = value;
        // Raised from the check thread too, so listeners may be called off the UI thread.
        NotifyPropertyChanged("IsAvailable");
      }
    }

    //
    //  Actual check done on a background thread
    //
    public static void CheckAvailabilityOnBackground(object param)
    {
      BaseWebProvider provider = (BaseWebProvider)param;
      // Goes through the setter so listeners are notified of the result.
      provider.IsAvailable = provider.CheckAvailability();
      provider.IsCheckingAvailability = false;
      // Title and Icon are refreshed because derived providers may show them differently depending
      // on availability.
      provider.NotifyPropertyChanged("Title");
      provider.NotifyPropertyChanged("Icon");

      // A failed check is retried only while the internet is connected; offline failures wait for
      // the connection-change event.
      if (InternetMonitor.GetInstance().IsInternetConnected && !provider.IsAvailable)
      {
        provider.m_ReCheckAvailablityTimer.Start();
      }
    }

    //
    //  Some providers, like COMS service provider, need to recheck availability
    //  when waiting for a download to complete and after a certain interval.
    //
    private void ReCheckAvailablityTimer(object data, EventArgs e)
    {
      // Stopped first so one failure leads to one retry, not a repeating two-second loop.
      m_ReCheckAvailablityTimer.Stop();
      // Resetting to null makes the next IsAvailable read start another background check.
      m_IsAvailable = null;
      NotifyPropertyChanged("IsAvailable");
    }

    //
    //  Handle internet monitoring event changes as a better way than polling
    //  to check availability - re-check our status for availability 
    //  whenever the connection state changes
    //
    private void InternetConnectionChanged(object sender, PropertyChangedEventArgs e)
    {
      m_IsAvailable = null;
      NotifyPropertyChanged("IsAvailable");
    }

    //
    //  Properties
    //
    public override bool IsCheckingAvailability { get; protected set; }

    //
    //  Composite assets, such as .cpt and .usf, for which we can temporarily store thumbnails
    //  so that a client can retrieve. Thumbnails can be extracted from the composite
    //  asset in case of local content providers. If in case of an online content provider,
    //  the returned url will be the composite asset's url.
    //  An empty id string or null means composite assets aren't supported.
    //
    private Uri m_OnlineBadge = null;
    /// <summary>
    /// badgeIndex is ignored; every item gets the same default badge.
    /// </summary>
    public override object Badge(int badgeIndex)
    {
      //
      //  This is being accessed too many times - see where results are
      //  referenced, etc... - have to check carefully for all badges
      //  and later all results - currently badges are being requested
      //  for each item, for each screen draw, etc...
      //
      //  This needs to be run on a thread, as it's getting accessed 
      //  on the UI thread :-(
      //
      if (m_OnlineBadge == null)
      {
        lock (this)
        {
          // If DefaultContentBadge is null, this keeps returning null and keeps taking the lock on
          // every call.
          if (m_OnlineBadge == null && DefaultContentBadge != null)
          {
            m_OnlineBadge = DefaultContentBadge;
          }
        }
      }

      //
      //  Return the badge
      //
      return m_OnlineBadge;
    }

    //
    //  Download item and return local path
    //  
    public override string GetLocalPath(ISearchResultViewModel item, bool bQuery,
                                        Func<long, long, bool> progressCallback = null)
    {
      //
      //  Create temp path to download image
      //
      string imagePath = GetLocalPathInfo(item);

      // A query only needs the planned path, so nothing is downloaded; the file may not exist yet.
      if (bQuery)
      {
        //
        //  The only file with knowable metadata is the cpt containing a usf object,
        //  if content is not pre-downloaded there's not much to do it.
        //
        return imagePath;
      }
      else if (!string.IsNullOrEmpty(item.Model.LargeImageUrl) && !bQuery)
      {
        //
        //  This provider has random (changing each time) URLs that always
        //  return results - unfortunately for files such as cpt the names are random
        //  and obfuscated in the URL - use the one passed in for saving
        //
        return FileUtils.DownloadFileToTempFolder(item.Model.LargeImageUrl, imagePath);
      }
      else
      {
        //
        //  Fallback on metadata behind the cpt/png/jpg, or use the local
        //  temp path - online will currently return empty since we won't
        //  have a local path
        //
        return item.TargetPath;
      }
    }

    //
    //  Download item collection and return if all were successfull
    //  Returned set out is same as passed in for subsequent diff operations
    //
    public override bool GetLocalPaths
    (
      SearchList<ISearchResultViewModel> items
    )
    {
      bool bSuccess = true;

      foreach (var item in items)
      {
        // Every item is tried even after one fails, and the result is false if any path came back
        // null or empty.
        bSuccess &= !string.IsNullOrEmpty(GetLocalPath(item, false));
      }

      return bSuccess;
    }

    //
    //  Content Exchange stores local path of downloaded image in a dictionary
    //  for subsequent queries of metadata about the image to be downloaded -
    //  if asked to open multiple files metadata deletion can delete a downloaded
    //  file before it can be opened if it's local path is specified prior (for
    //  example)
    //
    private IDictionary<string, string> _mapItemLocal;

    /// <summary>
    /// Returns the same temp path every time for a given ProviderItemID, so repeated requests refer
    /// to one file.
    /// </summary>
    protected string GetLocalPathInfo(ISearchResultViewModel item)
    {
      string ret;
      if ((!_mapItemLocal.TryGetValue(item.Model.ProviderItemID, out ret)))
      {
        // A new GUID file name avoids clashes, because remote names can change or repeat.
        ret = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
        string ext = System.IO.Path.GetExtension(item.Model.LargeImageUrl);
        // Falls back to the item's file name when the download URL has no extension.
        if (String.IsNullOrWhiteSpace(ext)) ext = System.IO.Path.GetExtension(item.Model.FileName);
        // With no extension from either source, the path has no extension.
        if (!string.IsNullOrWhiteSpace(ext)) ret += ext;
        _mapItemLocal[item.Model.ProviderItemID] = ret;
      }
      return ret;
    }

    //
    //  Overloaded method - for Web providers return web search results versions
    //
    public override ISearchResultViewModel ConstructItem(
      string providerItemID,        // you can not assume anything beyond a textual uniqueness here
      string name,
      AssetType assetType,          // only accepted asset type provided
      string description,           // e.g. for stock image: To help refine your query, try using names of places, objects, or things that may be contained in the photo.
      string websiteUrl,            
      string badgeId,               // For composite asset types, the Content Exchange will arrange for thumbnails to be temporarily stored as files (in the Blended Folders), so that a client can retrieve the asset's thumbnail via the usual thumbnail retrieval means
      bool bIsComp,                 // composite indication is very soon thereafter determined and known via asset type
      string smallImageUrl,         // external URIs directed towards the provider's site
      string largeImageUrl,         
      List<Tuple<string, string>> unknownAttributes  // e.g. {("Width", 4800), ("Composition", "Landscape")}
    )
    {
      // providerItemID is passed twice, in the ID position and again later; 0 and true are passed
      // through unchanged.
      var wit = new WebItem(this, providerItemID, name, assetType, description,
                            websiteUrl, largeImageUrl, smallImageUrl, providerItemID, true, 0);
      wit.UnknownAttributes = unknownAttributes;
      return ConstructItem(wit);
    }

    public override ISearchResultViewModel ConstructItem(ISearchResultItem model)
    {
      var wit = model as WebItem;
      // Only WebItems belonging to this provider are wrapped; items from other providers give
      // null.
      if (wit == null || wit.ProviderID != Guid) return null;
      return new WebItemViewModel(this, wit);
    }
  }
}
