using System;
using System.Linq;
using Cyrofen.Utilities;
using Providers;

//
//  Does the part of the browser application, which is not in this source: initializes the
//  search providers, prints those found and runs a local search of a folder for keywords.
//
//  Usage: LocalSearchExample <folder> [keyword ...]
//
internal static class Program
{
  private static int Main(string[] args)
  {
    if (args.Length < 1)
    {
      Console.Error.WriteLine("Usage: LocalSearchExample <folder> [keyword ...]");
      return 2;
    }

    SearchProviders providers = SearchProviders.Instance;
    providers.Initialize(AppBoxInfo.GetInstance(), false);
    Console.WriteLine("Local provider: " + providers.LocalSearchProvider.Guid);
    foreach (IProvider provider in providers.OnlineLibraryProviders.Concat(providers.ContentDiscProviders))
    {
      Console.WriteLine("Library: " + provider.Title);
    }

    ISearch search = providers.LocalSearchProvider.NewSearch(new FileSystemFolder(args[0]));
    search.Keywords = string.Join(" ", args.Skip(1));
    search.Recursive = true;
    search.StartSearch(false);
    foreach (ISearchResultViewModel result in search.Results)
    {
      Console.WriteLine(result.Title + "\t" + result.TargetPath);
    }
    return 0;
  }
}
