using System;
using System.ComponentModel;
using Cyrofen.Utilities;

//
//  provider that will present a virtual folder for users to search against
//  local file provider and the online web provider for a hybrid searching
//  experience - when the online web provider is available it will be added
//  as a search provider, if not then only the local provider will be returned
//

namespace Providers
{
  //
  //  HybridProvider
  //
  public class HybridProvider : BaseProvider
  {
    //
    //  Constructor
    //
    public HybridProvider()
    {
    }

    /// <summary>
    /// A fixed feature ID instead of the default, which would fall back to Title.
    /// </summary>
    public override string FeatureID { get { return "HybridSearch"; } }
    /// <summary>
    /// Built from a constant on every read, so the value is stable across calls and sessions.
    /// </summary>
    public override Guid Guid { get { return new Guid("29583fb0-d435-485a-857b-0f1138ddce6c"); } }
    public override bool IsDefaultChecked { get { return false; } }
    public override bool SupportsChildFolders { get { return false; } }
    public override bool IsLibrary { get { return false; } }

    public double FileFormatVersionSupported { get; set; }
    public System.Windows.Threading.Dispatcher UIThread { get; set; }

    /// <summary>
    /// Always available, because local search works even when online content does not; assignments
    /// are ignored.
    /// </summary>
    public override bool IsAvailable { get { return true; } set { } }

    //
    //  Query actions
    //
    public override ISearch NewSearch(ISearchFolder searchScope, bool bSearching)
    {
      //
      //  Our hybrid search folder supports sub-folders to search (with names to use)
      //  underneath that will begin an actual search
      //
      VirtualFolder folder = searchScope as VirtualFolder;
      // Only VirtualFolder scopes are supported; any other scope gives null.
      if (folder == null) return null;

      //
      //  If the folder is an USF file (a non-VirtualFolder kind), it needs to go directly
      //  to its provider.
      //
      if (folder.BaseProvider != null)
      {
        //
        //  Construct a new search object
        //
        ISearch usfSearch = folder.BaseProvider.NewSearch(folder.BaseFolder, bSearching);
        // These settings are copied so the delegated search filters the same way the hybrid folder
        // would.
        usfSearch.MultipleSearchFolders = folder.MultipleSearchFolders;
        usfSearch.UserActionFilter = folder.UserActionFilter;
        usfSearch.SearchFilter = folder.SearchFilter;
        return usfSearch;
      }
        //
        //  Construct a new search object
        //
      else
      {
        // The search receives UIThread, so that property must be set first or posting results back
        // will fail.
        return new HybridSearch(folder, bSearching, UIThread);
      }
    }

    //
    //  Called when a content provider changes something - such as on/off line availability
    //  Note that this message occurs on a non-UI thread by definition - careful where properties
    //  are accessed which are also manipulated on the UI thread, otherwise silent crash or
    //  collection modified exceptions will occur
    //
    public void OnContentProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Currently nothing is done when availability changes.
      if (e.PropertyName == "IsAvailable")
      {
      }
    }
  }
}
