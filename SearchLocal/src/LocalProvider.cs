using System;
using Providers;

//
//  the local file system provider - SearchProviders loads it by name from
//  Searches/SearchLocal.dll
//

namespace SearchLocal
{
  //
  //  LocalProvider
  //
  public class LocalProvider : BaseProvider
  {
    public override Guid Guid { get { return SearchProviders.kFileSystemProviderGuid; } }
    public override bool IsDefaultChecked { get { return true; } }

    /// <summary>
    /// The local disk is always there; assignments are ignored.
    /// </summary>
    public override bool IsAvailable { get { return true; } set { } }

    //
    //  Call to perform a new search
    //
    public override ISearch NewSearch(ISearchFolder searchScope)
    {
      return new LocalSearch(searchScope);
    }
  }
}
