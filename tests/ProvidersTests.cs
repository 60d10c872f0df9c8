/*
 * Exercises the search-provider helpers: a list that marshals its change events through a captured
 * SynchronizationContext, a registry-built map from volume labels to paths, JSON text for cached
 * metadata, folder ordering by title, and background and synchronous search runs. The threaded
 * tests share a subclass whose OnSearch spins until cancelled. It signals its start and end
 * through events, so the test thread waits on them with timeouts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using Providers;
using Providers.Helpers;
using Xunit;

namespace Tests
{
  public class SearchListTests
  {
    // Counts the events that reach it and runs them on the calling thread.
    private class CountingContext : SynchronizationContext
    {
      public int Sent;
      /// <summary>
      /// Send runs the callback inline, so handlers fire before the list call returns, and the
      /// count equals the events that passed through Send.
      /// </summary>
      public override void Send(SendOrPostCallback d, object state) { Sent++; d(state); }
    }

    [Fact]
    public void ChangesRaiseTheirEventsThroughTheCapturedContext()
    {
      var context = new CountingContext();
      // The list keeps this context and raises each change event through it, which is why the
      // final count is 4, one per event.
      var list = new SearchList<string>(context);
      var events = new List<NotifyCollectionChangedEventArgs>();
      list.CollectionChanged += (s, e) => events.Add(e);

      list.Add("c");
      list.AddRange(new List<string> { "a", "b" });
      // Index 7 is past the end of the three-item list; the expected actions show no event, and
      // the test shows the call does not throw.
      list.RemoveAt(7);
      list[0] = "d";
      // Sorting reports a single Reset rather than moves, so listeners must re-read the whole
      // list.
      list.Sort(StringComparer.Ordinal);

      Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add,
                           NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Reset },
                   events.Select(e => e.Action).ToArray());
      Assert.Equal(0, events[0].NewStartingIndex);
      // AddRange raises one Add for both items, starting at index 1 after "c".
      Assert.Equal(1, events[1].NewStartingIndex);
      Assert.Equal(2, events[1].NewItems.Count);
      // The Replace carries the displaced "c", which still sat at index 0 ahead of "a" and "b".
      Assert.Equal("c", events[2].OldItems[0]);
      Assert.Equal(new[] { "a", "b", "d" }, list.ToArray());
      Assert.Equal(4, context.Sent);
    }
  }

  public class MediaKeysTests
  {
    [Fact]
    public void MapsVolumeLabelsToTrimmedPathsAndTheFirstLabelWins()
    {
      const string media = @"SOFTWARE\Cyrofen\Media";
      // Both subkeys carry the same label DISC, so only one of their paths can end up in the map.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(media))
      {
        // The second path ends in two backslashes; the expected "E:" shows that every trailing
        // backslash is trimmed, not just one.
        foreach (var disc in new[] { new[] { "Disc1", @"D:\" }, new[] { "Disc2", @"E:\\" } })
        {
          using (RegistryKey sub = key.CreateSubKey(disc[0]))
          {
            sub.SetValue("VolumeLabel", "DISC");
            sub.SetValue("Path", disc[1]);
          }
        }
        // Subkeys are read in the registry's own order (Mono's also lower-cases their names).
        string[] order = key.GetSubKeyNames();
        try
        {
          // The winner depends on enumeration order, so the expectation is derived from that same
          // order instead of being fixed.
          Assert.Equal(string.Equals(order[0], "Disc1", StringComparison.OrdinalIgnoreCase) ? "D:" : "E:", MediaKeys.KeyMap["DISC"]);
        }
        finally
        {
          // Only the two subkeys are removed; the Media key itself stays.
          foreach (string name in order) key.DeleteSubKeyTree(name);
        }
      }
    }
  }

  public class CachedMetaDataTests
  {
    [Fact]
    public void ToStringIsTheJsonOfTheDataMembers()
    {
      var data = new CachedMetaData { Title = "Brochure", AssetType = "Template", NumPages = 4, PageWidth = 8.5 };

      string json = data.ToString();

      // The test checks fragments, so member order and any extra members are left free; 8.5 must
      // come out with a dot separator.
      Assert.StartsWith("{", json);
      Assert.Contains("\"Title\":\"Brochure\"", json);
      Assert.Contains("\"AssetType\":\"Template\"", json);
      Assert.Contains("\"NumPages\":4", json);
      Assert.Contains("\"PageWidth\":8.5", json);
    }
  }

  public class SortFoldersByTitleTests
  {
    [Fact]
    public void OrdersByTitleWithANullTitleFirst()
    {
      var sort = new SortFoldersByTitle();
      var folders = new List<ISearchFolder> { new VirtualFolder("Photos"), new VirtualFolder("Fonts"), new VirtualFolder("Clipart") };

      folders.Sort(sort);

      Assert.Equal(new[] { "Clipart", "Fonts", "Photos" }, folders.Select(f => f.Title));
      // A VirtualFolder built without a title compares below a titled one, so untitled folders
      // sort first.
      Assert.True(sort.Compare(new VirtualFolder("Fonts"), new VirtualFolder()) > 0);
    }
  }

  public class ThreadedSearchTests
  {
    // Waits in OnSearch until the search is cancelled.
    private class WaitingSearch : ThreadedSearch
    {
      public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
      public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
      public int SearchThread;

      public override void OnSearch(object sender, DoWorkEventArgs e)
      {
        SearchThread = Thread.CurrentThread.ManagedThreadId;
        Started.Set();
        while (!CancellationPending) Thread.Sleep(5);
        Ended.Set();
      }
    }

    [Fact]
    public void BackgroundSearchRunsOnAWorkerUntilStopped()
    {
      var search = new WaitingSearch();

      search.StartSearch(true);

      Assert.True(search.Started.Wait(5000));
      // StartSearch(true) returns while OnSearch runs on another thread, as the differing thread
      // ids prove.
      Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, search.SearchThread);
      Assert.False(search.CancellationPending);
      Assert.True(search.StopSearch());
      Assert.True(search.Ended.Wait(5000));
      Assert.True(search.CancellationPending);
    }

    [Fact]
    public void RestartingAtOnceLeavesTheStoppedRunCancelled()
    {
      var search = new WaitingSearch();
      search.StartSearch(true);
      Assert.True(search.Started.Wait(5000));
      // Reset so that the next Wait can only be satisfied by the new run.
      search.Started.Reset();

      Assert.True(search.StopSearch());
      // Restarts before the stopped run has left its loop; that run must still see its
      // cancellation and end.
      search.StartSearch(true);

      Assert.True(search.Ended.Wait(5000));
      search.Ended.Reset();
      Assert.True(search.Started.Wait(5000));
      // The new run keeps spinning, so its cancellation flag is separate from that of the stopped
      // run.
      Assert.False(search.Ended.Wait(100));
      Assert.False(search.CancellationPending);
      search.StopSearch();
      Assert.True(search.Ended.Wait(5000));
    }

    [Fact]
    public void KeywordsSplitIntoTokensAndFiltersAreNeverNull()
    {
      var search = new WaitingSearch();

      Assert.Null(search.Tokens);
      // Tabs and runs of spaces both separate tokens, and leading or trailing blanks yield no
      // empty tokens.
      search.Keywords = "  red\tbarn  door ";
      Assert.Equal(new[] { "red", "barn", "door" }, search.Tokens);
      // Assigning null stores an empty list, so callers can enumerate the filters without a null
      // check.
      search.AssetFilterList = null;
      Assert.Empty(search.AssetFilterList);
    }
  }

  public class HybridSearchTests
  {
    [Fact]
    public void SearchWithoutSubSearchesEndsAtFullProgress()
    {
      var search = new HybridSearch(new VirtualFolder("Hybrid"), true, Dispatcher.CurrentDispatcher);
      int raised = 0;
      search.ProgressChanged += (s, e) => raised++;
      search.Keywords = "barn";

      // StartSearch(false) runs on the calling thread, so progress and the handler count are final
      // when it returns, with no dispatcher loop pumped.
      search.StartSearch(false);

      Assert.Equal(100, search.Progress);
      Assert.True(raised > 0);
    }

    [Fact]
    public void SearchWithoutKeywordsLeavesProgressAlone()
    {
      var search = new HybridSearch(new VirtualFolder("Hybrid"), true, Dispatcher.CurrentDispatcher);
      int raised = 0;
      search.ProgressChanged += (s, e) => raised++;

      // Without keywords the search does nothing, leaving Progress at 0 and raising no event.
      search.StartSearch(false);

      Assert.Equal(0, search.Progress);
      Assert.Equal(0, raised);
    }
  }
}
