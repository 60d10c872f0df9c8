using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using Cyrofen.Utilities;

//
//  base / abstract provider class that can be derived by other providers
//

namespace Providers
{
  //
  //  BaseProvider
  //
  public abstract class BaseProvider : PropertyChangeNotifier, IProvider
  {
    //
    //  Unique identifier for this provider
    //
    public abstract Guid Guid { get; }

    //
    //  Check the provider to see if it should be enabled / checked by default
    //
    public abstract bool IsDefaultChecked { get; }

    //
    //  Check if the provider is available
    //
    public abstract bool IsAvailable { get; set; }

    //
    //  Information about the provider
    //
    public virtual string Title { get { return null; } }

    /// <summary>
    /// FeatureID defaults to Title, so a provider that overrides neither gets a null feature ID;
    /// the setter discards whatever is assigned.
    /// </summary>
    public virtual string FeatureID {
      get {
        return Title;
      }
      protected set {
      }
    }

    /// <summary>
    /// Returns null when Title is not overridden, which list controls show as an empty entry.
    /// </summary>
    public override string ToString()
    { 
      return Title; 
    }
    /// <summary>
    /// The landing page title follows Title unless overridden, so renaming the provider renames its
    /// landing page too.
    /// </summary>
    public virtual string LandingPageTitle { get { return Title; } }
    public virtual string LandingPageShortText { get { return null; } }
    public virtual string LandingPageLongText { get { return null; } }
    public virtual string LandingPageUnavailableTooltip { get { return null; } }
    /// <summary>
    /// Empty rather than null so it can be appended to a title without a null check.
    /// </summary>
    public virtual string TradeMarkSymbol { get { return ""; } }
    public virtual string WebSite { get { return null; } }
    public virtual string TermsOfUse { get { return null; } }
    public virtual Uri Icon { get { return null; } }
    public virtual Uri Logo { get { return null; } }
    /// <summary>
    /// Defaults are conservative: a provider gets no optional UI behaviour until it opts in by
    /// overriding.
    /// </summary>
    public virtual bool CanInvert { get { return false; } }
    public virtual object Badge(int badgeIndex) { return null; }

    //
    //  Properties
    //
    public virtual bool IsCheckingAvailability { get { return false; } protected set { } }
    /// <summary>
    /// The setter ignores the value here; only overrides that store it make visibility changeable.
    /// </summary>
    public virtual bool IsAlwaysVisible { get { return false; } set { } }
    public virtual bool IsRegisterable { get { return false; } }
    public virtual bool IsRevokeable { get { return false; } }
    /// <summary>
    /// Providers are treated as libraries unless they override this with false.
    /// </summary>
    public virtual bool IsLibrary { get { return true; } }
    public virtual bool RequiresInternet { get { return false; } }
    public virtual bool RequiresActivation { get { return false; } }

    public virtual bool SupportsFixedNumberOfResults { get { return false; } }

    //
    //  Searching definitions and support
    //
    public virtual bool SupportsChildFolders { get { return false; } }

    //
    //  Languages supported by the provider
    //
    public virtual string[] SupportedLanguages { get { return null; } }
    /// <summary>
    /// Plain stored value, not checked against SupportedLanguages.
    /// </summary>
    public string Language { get; set; }

    //
    //  Text display options supported by the provider (eg: URN, Name, Description)
    //
    public virtual string[] SupportedDisplayOptions { get { return null; } }
    /// <summary>
    /// Index into SupportedDisplayOptions; nothing here keeps it in range or resets it when the
    /// options change.
    /// </summary>
    public int DisplayContentIndex { get; set; }

    //
    //  Sync providers refresh with SciDesk.
    //
    public virtual bool SupportsTraySync { get { return false; } }

    //
    //  Some features are restricted to premium users.
    //
    public virtual bool IsPremiumFeature { get { return false; } }
    /// <summary>
    /// Null and zero mean no signed-in user information is available.
    /// </summary>
    public virtual string UserNickname { get { return null; } }
    public virtual int UserReputation { get { return 0; } }

    //
    //  UI ITEM SCOPE ACTIONS
    //
    public virtual bool SupportsActionPopup { get { return false; } }
    public virtual bool SupportsFavorites { get { return false; } }
    public virtual bool SupportsRating { get { return false; } }
    public virtual bool SupportsHide { get { return false; } }
    public virtual bool SupportsFlag { get { return false; } }
    public virtual bool SupportsEditProperties { get { return false; } }

    //
    //  UI FILTER SCOPE ACTIONS
    //
    public virtual bool SupportsDownloading { get { return false; } }
    public virtual bool SupportsTotalUsageCounts { get { return false; }  }
    public virtual bool SupportsSharing { get { return false; } }

    //
    //  Sorting options supported by the provider
    //
    public virtual bool SupportsSorting { get { return false; } }

    //
    //  Call to perform a new search
    //
    public virtual ISearch NewSearch(ISearchFolder searchScope) { return null; }
    /// <summary>
    /// The two-argument form drops bSearching by default, so a provider that needs it must override
    /// this overload.
    /// </summary>
    public virtual ISearch NewSearch(ISearchFolder searchScope, bool bSearching) { return NewSearch(searchScope); }

    //
    //  Set Folder
    //
    public virtual bool InitializeRootPath(string path) { return false; }

    //
    //  Current folder generator
    //    
    public virtual ISearchFolder RootFolder { get; protected set; }

    //
    //  Get Folder
    //    
    public virtual ISearchFolder GetFolder(string path) { return null; }

    //
    //  Check whether item download should be allowed.
    //  If true, user will be alerted and no download will be executed
    //  This is handy for limiting downloads if the user thumbnails a file etc.
    //
    public virtual bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true) { return false; }

    //
    //  Download an item and return its local path
    //
    public virtual string GetLocalPath(ISearchResultViewModel item, bool bQuery, Func<long,long,bool> progressCallback = null)
    {
      // Base providers hold their items locally, so no download happens and bQuery and
      // progressCallback are ignored.
      return item.TargetPath;
    }

    //
    //  Download item collection and return if all were successfull
    //  Returned set out is same as passed in for subsequent diff operations
    //
    public virtual bool GetLocalPaths
    (SearchList<ISearchResultViewModel> items)

    { return true; }

    //
    //  Providers can offer sign in whose results will be reflected in the UI
    //
    public virtual ISignInController SignInController { get; set; }

    //
    //  Some items of providers can be unlocked when signed in but trial can be
    //  offered otherwise in order to get account sign-up. Provider can support
    //  callback from the manager that can be fired when user is signed in to
    //  invoke provider when user signs in.
    //
    public virtual IFeatureManager FeatureManager { get; set; }
    public virtual ISyncManager SyncManager { get; set; }

    //
    //  If true then provider needs license to pb signed in the account.
    //
    public virtual bool RequiresSignInToActivate { get { return false; } }

    //
    //  Some features should have a progress dialog.
    //
    public virtual bool ShowProgressDialog { get { return false; } }

    //
    //  This is true for built-in libraries, like content provider or stock photos provider.
    //  In trial they do not allow deleting items, even though we support DeleteItem() in the API.
    //  For other providers it is ok to allow deleting items.
    //
    public virtual bool AllowItemsModification { get { return false; } }

    //
    //  Dragging a folder between spots in the VF tree is not allowed in libraries.
    //
    public virtual bool AllowFoldersDrag { get { return false; } }

    //
    //  Allowed only in DAM as it might be considered as an intrusion into customer's privacy
    //
    public virtual bool AllowListingItemProperties { get { return false; } }

    //
    //  Not for libraries.
    //
    public virtual bool AllowAddingItemsToFavorites { get { return false; } }

    //
    //  Some providers are not asking about sign out.
    //
    public virtual bool AllowSignOut { get { return false; } }

    //
    //  Delete item. This is only useful for content provider.
    //
    public virtual bool DeleteItem(ISearchResultViewModel item)
    {
      // Deleting one item goes through DeleteItems so overrides only need the batch form.
      SearchList<ISearchResultViewModel> items = new SearchList<ISearchResultViewModel>();
      items.Add(item);
      // Succeeds only when exactly one item was reported deleted; the default DeleteItems returns
      // 0, so this is false unless overridden.
      return DeleteItems(items) == 1;
    }

    //
    //  Delete items. This is only useful for content provider.
    //  Return the number of items deleted.
    //
    public virtual int DeleteItems(SearchList<ISearchResultViewModel> items)
    {
      // Default deletes nothing, matching AllowItemsModification being false.
      return 0;
    }

    public object LogoImage
    {
      get
      {
        // Created once and then reused; Logo must not be null on first access, since the
        // BitmapImage constructor rejects a null Uri.
        if (m_LogoImage == null)
        {
          m_LogoImage = new System.Windows.Media.Imaging.BitmapImage(Logo);
          // Freezing lets the shared image be read from threads other than the one that created
          // it.
          m_LogoImage.Freeze();
        }
        return m_LogoImage;
      }
    }

    private System.Windows.Media.Imaging.BitmapImage m_LogoImage = null;

    /// <summary>
    /// Base providers cannot build items from raw fields and return null; web providers override
    /// this.
    /// </summary>
    public virtual ISearchResultViewModel ConstructItem(string providerItemID, string name, AssetType assetType,
                                                        string description, string websiteUrl, string badgeId, bool bIsComp,
                                                        string smallImageUrl, string largeImageUrl, List<Tuple<string,string>> unknownAttributes)
    {
      return null;
    }

    public virtual ISearchResultViewModel ConstructItem(ISearchResultItem model)
    {
      return null;
    }
  }
}
