using System;
using System.IO;
using System.Linq;
using Cyrofen.Utilities;

namespace Providers
{
  /// <summary>
  /// A local directory as a folder node; its subdirectories are listed the first time
  /// Subfolders is read.
  /// </summary>
  public class FileSystemFolder : FileSystemItem, ISearchFolder
  {
    protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

    public FileSystemFolder(string path) : base(path)
    {
      AreChildrenLoaded = false;
    }

    public virtual string FullDisplayName
    {
      get { return Path; }
    }

    public virtual bool IsReadOnly
    {
      // The ReadOnly attribute marks customised folders, not write-protected ones:
      // a folder is read-only when it can't be reached.
      get { return !Directory.Exists(Path); }
    }

    public virtual bool CanAcceptFileDrops
    {
      get { return !IsReadOnly; }
    }

    public virtual bool CanAcceptFolderDrops
    {
      get { return !IsReadOnly; }
    }

    public virtual bool IsListenForFolderChangesSupported
    {
      get { return Directory.Exists(Path); }
    }

    public virtual bool LoadChildrenOnDemand
    {
      get { return true; }
    }

    public bool AreChildrenLoaded { get; protected set; }

    public virtual bool HasChildren
    {
      get
      {
        if (AreChildrenLoaded)
          return m_subFolders.Count > 0;
        try
        {
          return Directory.EnumerateDirectories(Path).Any();
        }
        catch (Exception)
        {
          return false;
        }
      }
    }

    public virtual SearchList<ISearchFolder> Subfolders
    {
      get
      {
        if (!AreChildrenLoaded)
        {
          // An unreadable directory is marked as loaded with the subfolders listed so far.
          try
          {
            foreach (string dir in Directory.GetDirectories(Path))
            {
              m_subFolders.Add(new FileSystemFolder(dir));
            }
          }
          catch (Exception)
          { }

          AreChildrenLoaded = true;
        }

        return m_subFolders;
      }
    }

    public virtual ISearchFolder FindSubfolder(string path)
    {
      foreach (ISearchFolder subFolder in Subfolders)
      {
        if (String.Compare(subFolder.Path, path, true) == 0)
          return subFolder;
      }

      return null;
    }

    public virtual object Icon
    {
      get
      {
        int iconIndex = ShellUtils.GetFolderIconIndex(Path);
        return ShellUtils.GetFolderIcon(iconIndex, NativeTypes.SHIL.LARGE);
      }
    }
  }
}
