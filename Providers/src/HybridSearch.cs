using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Providers.Helpers;
using Cyrofen.Utilities;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Threading;

//
//  HybridSearch
//
namespace Providers
{
  //
  //  HybridSearch
  //
  public class HybridSearch : ThreadedSearch, ITemplateSearch
  {
    //
    //  The primary search provider is the local file system - however it acts
    //  as a gateway to any number of remote search providers - perform a query
    //  against local file first and then leverage remote providers and combine
    //  the results in the list
    //
    public ISearch OnlineSearch { get; set; }
    public ISearch LocalSearch { get; set; }
    public string TemplateType { get; set; }
    public string TemplateIndustry { get; set; }
    public SearchSource Sources { get; set; }


    //
    //  Constructor
    //
    private bool m_bIsRefreshing = false;

    /// <summary>
    /// Only subfolders belonging to the local or online singleton providers are used; others are
    /// skipped.
    /// </summary>
    public HybridSearch( VirtualFolder folder, bool bSearching, Dispatcher uiThread)
    {
      //
      //  Do this first otherwise sub-searches won't get keywords
      //
      Keywords = null;

      //
      //  UI thread used to post back partial results
      //
      UIThread = uiThread;
      // Compared by reference against each subfolder's provider, so they must be the same
      // instances.
      IProvider localProvider = SearchProviders.Instance.LocalSearchProvider;
      IProvider onlineProvider = SearchProviders.Instance.CyrofenContentSearchProvider;

      foreach(VirtualFolder subfolder in folder.Subfolders)
      {
        if (subfolder.BaseProvider == localProvider)
        {
          LocalSearch = localProvider.NewSearch(subfolder.BaseFolder, bSearching);
          LocalSearch.MultipleSearchFolders = subfolder.MultipleSearchFolders;
          LocalSearch.ProgressChanged += new EventHandler<EventArgs>(OnProgressChanged);
          LocalSearch.Results.CollectionChanged 
            += new NotifyCollectionChangedEventHandler(OnSearchWorkerCollectionChanged);
          continue;
        }

        if (subfolder.BaseProvider == onlineProvider)
        {
          // The online search is created only when connected at construction time; reconnecting
          // later does not add it.
          if (InternetMonitor.GetInstance().IsInternetConnected)
          {
            OnlineSearch = onlineProvider.NewSearch(subfolder.BaseFolder, bSearching);
            OnlineSearch.UserActionFilter = subfolder.UserActionFilter;
            OnlineSearch.SearchFilter = subfolder.SearchFilter;
            OnlineSearch.ProgressChanged += new EventHandler<EventArgs>(OnProgressChanged);
            OnlineSearch.Results.CollectionChanged 
              += new NotifyCollectionChangedEventHandler(OnSearchWorkerCollectionChanged);
          }
          continue;
        }
      }

    }

    //
    //  Overloaded search methods
    //
    protected override void OnDispose()
    {
      //
      //  Ensure we stop search workers - online / local
      //
      if (OnlineSearch != null)
      {
        // Handlers are detached so the sub-searches no longer call back into this disposed search.
        OnlineSearch.ProgressChanged -= OnProgressChanged;
        OnlineSearch.Results.CollectionChanged -= OnSearchWorkerCollectionChanged;
      }

      if (LocalSearch != null)
      {
        // Stops the local file watching before the workers are reset.
        LocalSearch.ListenForChanges(false);
        LocalSearch.ProgressChanged -= OnProgressChanged;
        LocalSearch.Results.CollectionChanged -= OnSearchWorkerCollectionChanged;
      }

      // Both workers are reset, an online-only search included.
      ResetSearchWorkers();
    }

    /// <summary>
    /// Empty finalizer; cleanup happens only in OnDispose.
    /// </summary>
    ~HybridSearch()
    {
      //
      //  Don't call OnDispose here - see the base class for a discussion!
      //
    }

    //
    //  Reset the online / local search workers
    //
    private void ResetSearchWorkers()
    {
      if (OnlineSearch != null)
      {
        OnlineSearch.Reset();
      }

      if (LocalSearch != null)
      {
        LocalSearch.Reset();
      }
    }

    //
    //  Search
    //
    public override void OnSearch(object sender, DoWorkEventArgs e)
    {
      //
      //  Get search results
      //
      m_bIsRefreshing = false;
      // Clearing the flag makes Start clear the previous results.
      Start();
    }

    //
    //  Refresh
    //
    public override void OnRefresh(object sender, DoWorkEventArgs e)
    {
      //
      //  Get search results
      //
      m_bIsRefreshing = true;
      // A refresh keeps existing results; AddResult replaces duplicates as new ones arrive.
      Start();
    }

    //
    //  Perform Search
    //
    private void Start()
    {
      //
      //  Use a thread to get results so as not to block the UI thread -
      //  the cancellation boolean indicated search termination through
      //  editing folders in the filter or other operations - this can also
      //  be done for the online search provider and threaded during the UI
      //
      try
      {
        // The method returns quietly when there are no tokens, leaving Progress and results
        // unchanged.
        if (CancellationPending) return;

        if (Tokens == null) return;

        //
        //  Reset download progress
        //  0% means we are going to start downloading, visually indicating to the user 
        //  that we are starting the search
        //
        Progress = 0;

        //
        //  Clear the results for the new query...
        //
        if (!m_bIsRefreshing)
        {
          // Clearing is queued at idle priority on the UI thread, and the lock stops it running
          // while AddResult is modifying the list.
          UIThread.BeginInvoke(DispatcherPriority.ApplicationIdle,
            new System.Threading.SendOrPostCallback(_ =>
            {
              lock (m_ModifyingResultsLock)
              {
                Results.Clear();
              }
            }), null);
        }

        //
        //  Online search - if we have supplied search keywords use them
        //  otherwise help the user out and give them everything!
        //
        StartOnlineSearch();

        //
        //  Local search if supplied
        //
        StartLocalSearch();

        //
        //  Update 'Progress' from the sub-searches
        //
        UpdateProgress();
      }

      catch (Exception)
      {
        // A failure still resets the workers of a cancelled search, then reaches the caller.
        if (CancellationPending) ResetSearchWorkers();
        throw;
      }

      //
      //  Post cancellation
      //
      if (CancellationPending)
      {
        // Workers are reset after a cancellation.
        ResetSearchWorkers();
      }
    }

    //
    //  Online and local searches
    //

    private void StartOnlineSearch()
    {
      //
      //  Check keywords / initialize for server
      //
      if (OnlineSearch == null) return;
      if (!InternetMonitor.GetInstance().IsInternetConnected) return;
      if (CancellationPending) return;

      // Skipped when the caller asked for local results only.
      if (Sources==SearchSource.LocalOnly) return; 

      //
      //  Start the search - start the online search first in case local
      //  search synchrously returns and blocks progress update since
      //  online thread won't have been queued yet
      //
      OnlineSearch.Results.Clear();
      // Any earlier run is stopped before its filters are changed.
      OnlineSearch.StopSearch();
      OnlineSearch.Recursive = Recursive;
      OnlineSearch.AssetFilterList = AssetFilterList;
      OnlineSearch.SubTypeFilterList = SubTypeFilterList;
      OnlineSearch.IncludeFolders = IncludeFolders;
      OnlineSearch.IncludeNonBrowsable = IncludeNonBrowsable;
      ((ITemplateSearch)OnlineSearch).TemplateType = TemplateType;
      ((ITemplateSearch)OnlineSearch).TemplateIndustry = TemplateIndustry;
      // The hybrid query settings are copied onto the sub-search before it starts.
      OnlineSearch.MaxNumResultsToGet = MaxNumResultsToGet;
      OnlineSearch.Keywords = Keywords;
      OnlineSearch.SortOrder = SortOrder;

      // Started before the local search so that its progress exists when UpdateProgress first
      // runs.
      OnlineSearch.StartSearch(true);
    }

    private void StartLocalSearch()
    {
      //
      //  Check keywords / initialize for server
      //
      if (LocalSearch == null) return;
      if (CancellationPending) return;

      // Skipped when the caller asked for online results only.
      if (Sources == SearchSource.OnlineOnly) return; 

      //
      //  Fire off an initial search against local file subscribers
      //  which would include all folders in the hybrid provider view -
      //  note that local search folders are purely 'virtual' in that they
      //  don't exist on the file system, and the local search provider
      //  does workaround logic to adhere to this 'illusion' OR the
      //  hybrid virtual folders actually exist on the file system
      //  the local search provider does both which is wrong and needs changing
      //  to be consistent with content folders as is done on the local
      //  category folders in the 'repository', and that IO is removed from
      //  the local search provider (folders left configured by the hybrid
      //  search provider which should be the source of virtual folders)
      //
      LocalSearch.Results.Clear();
      LocalSearch.StopSearch();
      LocalSearch.Recursive = Recursive;
      LocalSearch.AssetFilterList = AssetFilterList;
      LocalSearch.SubTypeFilterList = SubTypeFilterList;
      LocalSearch.IncludeFolders = IncludeFolders;
      ((ITemplateSearch)LocalSearch).TemplateType = TemplateType;
      ((ITemplateSearch)LocalSearch).TemplateIndustry = TemplateIndustry;
      LocalSearch.MaxNumResultsToGet = MaxNumResultsToGet;
      LocalSearch.Keywords = Keywords;
      // Listening for file changes keeps local results current until StopSearch or OnDispose turns
      // it off.
      LocalSearch.ListenForChanges(true);

      LocalSearch.StartSearch(true);
    }

    //
    //  Stop search
    //
    public override bool StopSearch()
    {
      //
      //  Stop search. This cancels the background worker.
      //
      if (OnlineSearch != null)
      {
        OnlineSearch.StopSearch();
      }

      if (LocalSearch != null)
      {
        // File watching is turned off as well as stopping the worker.
        LocalSearch.ListenForChanges(false);
        LocalSearch.StopSearch();
      }

      return base.StopSearch();
    }

    //
    //  Job is to form a complete search result from sub-results which we can consider
    //  as a part result for the overall search
    //
    public void OnSearchWorkerCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      //
      //  Arrival of new results can theoretically occur on non-UI threads - so BeginInvoke on
      //  the UI thread handed in so the search add on the worker can return and the UI is updated
      //  after list is marshalled back - see ThreadedSearch class
      //
      try
      {
        // Only additions are forwarded; removals and resets in the sub-lists do not touch the
        // merged list.
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
          //
          //  Don't access model members outside UI thread
          //
          List<ISearchResultViewModel> newModelItems = new List<ISearchResultViewModel>();

          // Items are copied now because e.NewItems may change before the UI thread handles the
          // event.
          foreach (ISearchResultViewModel result in e.NewItems)
          {
            //
            //  Add to our model results
            //
            newModelItems.Add(result);
          }

          //
          //  Add items to the model and update overall progress counter
          //
          UIThread.BeginInvoke(DispatcherPriority.ApplicationIdle,
            new System.Threading.SendOrPostCallback(_ =>
            {
              foreach (ISearchResultViewModel result in newModelItems)
              {
                // Cancellation stops the batch partway, and the progress update is skipped.
                if (CancellationPending) return;
                AddResult(result);
              }
              // Sub-search progress is combined again after each batch.
              UpdateProgress();
            }), null);
        }
      }
      catch (Exception)
      {
      }
    }

    //
    //  Update progress using search progress from worker jobs
    //
    private void UpdateProgress()
    {
      //
      //  UI updates with progress, and updates status text depending on where we are at - for
      //  a search this is 'Searching', signifying a search is in progress
      //
      if ((OnlineSearch == null || Sources == SearchSource.LocalOnly) && LocalSearch != null)
      {
        // Only local counts when there is no online search or the source is LocalOnly.
        Progress = LocalSearch.Progress;
      }
      else if (OnlineSearch != null && (LocalSearch == null || Sources == SearchSource.OnlineOnly))
      {
        Progress = OnlineSearch.Progress;
      }
      else if (OnlineSearch != null && LocalSearch != null)
      {
        // Both count equally, for example online 40 and local 80 gives 60.
        Progress = (OnlineSearch.Progress + LocalSearch.Progress)/2;
      }
      else
      {
        // With no sub-search there is nothing to wait for, so progress shows complete.
        Progress = 100;
      }
    }

    //
    //  Sub-search progress handlers
    //
    private void OnProgressChanged(object sender, EventArgs e)
    {
      //
      //  Exit if the client browses elsewhere
      //
      if (CancellationPending) return;

      UpdateProgress();
    }

    //
    //  Safe way to append worker results to model list in the user interface
    //
    private object m_ModifyingResultsLock = new Object();

    /// <summary>
    /// Must run on the UI thread, since Results is bound to the UI.
    /// </summary>
    private void AddResult(ISearchResultViewModel result)
    {
      //
      //  Remove duplicates before adding to the UI collection
      //
      if (CancellationPending) return;

      lock (m_ModifyingResultsLock)
      {
        //  Prevent duplicates in the list - online vs compound items from library
        Guid uniqueId = result.Model.UniqueID;

        // An empty UniqueID skips the duplicate check, so such items are always added.
        if (uniqueId != Guid.Empty)
        {
          var index = Results.FindIndex( existingItem => existingItem != null && existingItem.Model.UniqueID == uniqueId);

          if (index != -1)
          {
            // A local file already in the list wins: the online copy is attached to it and the new
            // item is dropped.
            var fileItem = Results[index] as FileSystemItemViewModel;
            if (fileItem != null)
            {
              var webItem = result as WebItemViewModel;
              if (webItem != null)
              {
                fileItem.ItemForSCI = webItem;
              }
              return;
            }
            // A local file replacing an online item keeps a link to it before the online entry is
            // removed.
            var fileSystemItem = result as FileSystemItemViewModel; 
            if (fileSystemItem != null)
            { 
              fileSystemItem.ItemForSCI = Results[index] as WebItemViewModel;
            }

            Results.RemoveAt(index);
          }
        }
        // Checked again so a cancellation during the merge adds nothing.
        if (CancellationPending) return;

        Results.Add(result);
      }
    }
    
  }
}
