/*
 * Searches the scope folder, or the MultipleSearchFolders list when it has entries, for files and,
 * when IncludeFolders is set, folders. A name must match every keyword token, and files must also
 * pass the asset type and fill sub-type filters; each hit becomes a view model in Results.
 * OnSearch walks each folder through SearchDirectory, which calls AddIfMatching per entry and
 * recurses when Recursive is set. ListenForChanges sets up FileSystemWatchers whose events run the
 * same AddIfMatching, or remove the result for a path, so live updates follow the same rules as
 * the search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Providers;
using Providers.Helpers;

//
//  search of local folders on disk
//

namespace SearchLocal
{
  //
  //  LocalSearch
  //
  public class LocalSearch : ThreadedSearch, ITemplateSearch
  {
    private List<FileSystemWatcher> m_Watchers = new List<FileSystemWatcher>();

    public LocalSearch(ISearchFolder searchScope)
    {
      Scope = searchScope;
    }

    public ISearchFolder Scope { get; private set; }
    public string TemplateType { get; set; }
    public string TemplateIndustry { get; set; }

    //
    //  The folders searched: MultipleSearchFolders when set, else the scope
    //
    private List<ISearchFolder> SearchFolders
    {
      get
      {
        // A non-empty MultipleSearchFolders is returned as the list itself, not a copy; a null
        // Scope gives an empty list, and then OnSearch only sets Progress to 100.
        if (MultipleSearchFolders != null && MultipleSearchFolders.Count > 0)
          return MultipleSearchFolders;
        return (Scope == null) ? new List<ISearchFolder>() : new List<ISearchFolder> { Scope };
      }
    }

    //
    //  Search
    //
    public override void OnSearch(object sender, DoWorkEventArgs e)
    {
      Progress = 0;
      List<ISearchFolder> folders = SearchFolders;
      for (int i = 0; i < folders.Count && !CancellationPending; i++)
      {
        if (Directory.Exists(folders[i].Path))
        {
          SearchDirectory(folders[i].Path);
        }
        // Progress advances per folder, whether or not it exists: with 4 folders it reads 25, 50,
        // 75 and then 100.
        Progress = 100.0 * (i + 1) / folders.Count;
      }
      TotalNumberResultsAvail = Results.Count;
      Progress = 100;
    }

    private void SearchDirectory(string path)
    {
      string[] entries;
      try
      {
        entries = Directory.GetFileSystemEntries(path);
      }
      catch (Exception)
      {
        // An unreadable directory adds nothing.
        return;
      }

      foreach (string entry in entries)
      {
        // This check runs before each entry, so cancelling or reaching MaxNumResultsToGet ends
        // this level and each enclosing level at its next entry.
        if (CancellationPending || Results.Count >= MaxNumResultsToGet) return;
        AddIfMatching(entry);
        // Subfolders are entered even when IncludeFolders keeps them out of the results.
        if (Recursive && Directory.Exists(entry))
        {
          SearchDirectory(entry);
        }
      }
    }

    //
    //  Add a result for the path when its name matches the keywords and the filters
    //
    private void AddIfMatching(string path)
    {
      bool bIsFolder = Directory.Exists(path);
      if (bIsFolder && !IncludeFolders) return;
      if (!NameMatches(System.IO.Path.GetFileName(path))) return;

      FileSystemItem item = bIsFolder ? new FileSystemFolder(path) : new FileSystemItem(path);
      // Folders skip both type filters. The sub-type filter applies only to Fill assets, so a
      // photo passes it whatever its sub-type.
      if (!bIsFolder && AssetFilterList.Count > 0 && !AssetFilterList.Contains(item.AssetType)) return;
      if (!bIsFolder && SubTypeFilterList != null && SubTypeFilterList.Count > 0
          && item.AssetType == AssetType.Fill && !SubTypeFilterList.Contains(item.AssetSubType)) return;

      Results.Add(new FileSystemItemViewModel(item));
    }

    //
    //  Every token must be in the name, ignoring case - a token with * or ? is a
    //  wildcard pattern for the whole name
    //
    private bool NameMatches(string name)
    {
      string[] tokens = Tokens;
      // Null keywords match every name; empty or blank keywords give no tokens, which also match
      // every name.
      if (tokens == null) return true;
      foreach (string token in tokens)
      {
        if (token.IndexOfAny(new[] { '*', '?' }) >= 0)
        {
          // The token "*.png" becomes ^.*\.png$ and must match the whole name, while a plain token
          // such as "logo" only has to appear in it, so MyLogo.png passes.
          string pattern = "^" + Regex.Escape(token).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
          if (!Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase)) return false;
        }
        else if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0)
        {
          return false;
        }
      }
      return true;
    }

    //
    //  Watch the searched folders that support it and keep the results current
    //
    public override void ListenForChanges(bool bListen)
    {
      lock (m_Watchers)
      {
        // Existing watchers are disposed first, so repeated calls don't stack watchers and passing
        // false only stops listening.
        foreach (FileSystemWatcher watcher in m_Watchers)
        {
          watcher.Dispose();
        }
        m_Watchers.Clear();
        if (!bListen) return;

        foreach (ISearchFolder folder in SearchFolders)
        {
          FileSystemFolder fsFolder = folder as FileSystemFolder;
          if (fsFolder == null || !fsFolder.IsListenForFolderChangesSupported) continue;

          FileSystemWatcher watcher = new FileSystemWatcher(fsFolder.Path);
          watcher.IncludeSubdirectories = Recursive;
          watcher.Created += (s, e) => OnCreated(e.FullPath);
          watcher.Deleted += (s, e) => OnDeleted(e.FullPath);
          // A rename is handled as the removal of the old path followed by a match test of the new
          // name.
          watcher.Renamed += (s, e) => { OnDeleted(e.OldFullPath); OnCreated(e.FullPath); };
          watcher.EnableRaisingEvents = true;
          m_Watchers.Add(watcher);
        }
      }
    }

    private void OnCreated(string path)
    {
      lock (Results)
      {
        if (Results.Count < MaxNumResultsToGet)
          AddIfMatching(path);
      }
    }

    private void OnDeleted(string path)
    {
      lock (Results)
      {
        int index = Results.FindIndex(r => String.Compare(r.Model.URI, path, true) == 0);
        Results.RemoveAt(index);
      }
    }
  }
}
