/*
 * Orders search folders by their titles, so a list of folders can be sorted through IComparer.
 */
using System;
using System.Collections.Generic;

namespace Providers
{
  //
  //  SortFoldersByTitle
  //
  public class SortFoldersByTitle : IComparer<ISearchFolder>
  {
    public int Compare(ISearchFolder folder1, ISearchFolder folder2)
    {
      // String.CompareTo compares using the current culture; a null second title sorts before any
      // non-null title.
      return folder1.Title.CompareTo(folder2.Title);
    }
  }
}
