using System;
using System.Collections.Generic;
using Cyrofen.Utilities;

//
//  The contracts between the content browser, its providers, their searches and results
//

namespace Providers
{
  //
  //  A search provider: the local file system, a web library, a content disc...
  //
  public interface IProvider
  {
    Guid Guid { get; }
    string Title { get; }
    bool IsAvailable { get; }
    bool IsLibrary { get; }
    bool IsRegisterable { get; }
    bool IsAlwaysVisible { get; set; }
    string Language { get; set; }
    bool SupportsActionPopup { get; }
    bool AllowItemsModification { get; }
    bool AllowFoldersDrag { get; }
    bool AllowListingItemProperties { get; }
    bool AllowAddingItemsToFavorites { get; }

    ISearch NewSearch(ISearchFolder searchScope);
    ISearch NewSearch(ISearchFolder searchScope, bool bSearching);

    //
    //  Local path of an item - called with the item alone it is a query: it reports where
    //  the file is or would be and downloads nothing
    //
    string GetLocalPath(ISearchResultViewModel item, bool bQuery = true, Func<long, long, bool> progressCallback = null);
  }

  //
  //  A search over a provider's scope
  //
  public interface ISearch
  {
    string Keywords { get; set; }
    bool Recursive { get; set; }
    bool IncludeFolders { get; set; }
    bool IncludeNonBrowsable { get; set; }
    int MaxNumResultsToGet { get; set; }
    string SortOrder { get; set; }
    List<AssetType> AssetFilterList { get; set; }
    List<AssetSubType> SubTypeFilterList { get; set; }
    List<ISearchFolder> MultipleSearchFolders { get; set; }
    UserAction? UserActionFilter { get; set; }
    string SearchFilter { get; set; }

    double Progress { get; }
    event EventHandler<EventArgs> ProgressChanged;
    SearchList<ISearchResultViewModel> Results { get; }

    void StartSearch(bool bBackground);
    bool StopSearch();
    void Reset();
    void ListenForChanges(bool bListen);
  }

  //
  //  Searches that can narrow templates by type and industry
  //
  public interface ITemplateSearch
  {
    string TemplateType { get; set; }
    string TemplateIndustry { get; set; }
  }

  //
  //  A folder node of a provider's tree
  //
  public interface ISearchFolder
  {
    string Title { get; }
    string Path { get; }
  }

  public interface ISearchFolderManipulator
  {
  }

  //
  //  The model of one search result
  //
  public interface ISearchResultItem
  {
    string ProviderItemID { get; }
    Guid UniqueID { get; }
    string Title { get; set; }
    string Description { get; }
    string FileName { get; set; }
    string URI { get; set; }
    AssetType AssetType { get; }
    long FileSize { get; }
    string LargeImageUrl { get; }
    object Thumbnail { get; }
    object Composite { get; }
    object TiledPreview { get; }
    object FullImage { get; }
    void ClearImageMemory();
  }

  //
  //  The view of one search result
  //
  public interface ISearchResultViewModel
  {
    ISearchResultItem Model { get; }
    string Title { get; }
    string TargetPath { get; }
  }

  //
  //  Copying and moving items between providers
  //
  public interface ITransferSource
  {
  }

  public interface ITransferTarget
  {
    bool OnTransferFile(ITransferContext context, ITransferSource source, string path);
  }

  public interface ITransferContext
  {
    bool CancellationPending { get; }
    bool IsPreparing { get; }
    bool Progress(ITransferTarget target, ITransferSource source, long position, long total);
    void OnError(string message);
  }

  //
  //  Properties of an item as shown in the properties view
  //
  public struct ItemProperties
  {
    public string Name;
    public string Location;
    public string Descr;
    public string Provider;
    public int SubFoldersCount;
    public int SubFilesCount;
    public string thumbnailUri;
    public string AssetClass;
    public string CurrencyCode;
    public double List_Price;
    public string List_Price_Formatted;
    public double Sale_Price;
    public string Sale_Price_Formatted;
    public bool IsPurchased;
    public string ShortDescription;
    public string adImage;
    public string adTitle;
  }

  //
  //  A provider for the content of one media disc
  //
  public interface ICyrofenContentDiscProvider
  {
    Disc ContentDiscInfo { set; }
  }

  //
  //  Sign-in, feature and sync services that the browser hands to providers
  //
  public interface ISignInController
  {
  }

  public interface IFeatureManager
  {
  }

  public interface ISyncManager
  {
  }
}
