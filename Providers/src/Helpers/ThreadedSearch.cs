using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using Cyrofen.Utilities;

//
//  base class of every search - runs the search on a background worker or on the
//  caller's thread and holds the query, the filters, the progress and the results
//

namespace Providers.Helpers
{
  //
  //  ThreadedSearch
  //
  public abstract class ThreadedSearch : PropertyChangeNotifier, ISearch
  {
    private BackgroundWorker m_Worker = null;
    private CancellationTokenSource m_Run = new CancellationTokenSource();
    private ThreadLocal<CancellationTokenSource> m_ThreadRun = new ThreadLocal<CancellationTokenSource>();
    private double m_Progress = 0;
    private List<AssetType> m_AssetFilterList = new List<AssetType>();

    //
    //  Constructor
    //  Results capture the synchronization context of the constructing thread, so
    //  searches made on the UI thread report their results there
    //
    protected ThreadedSearch()
    {
      Results = new SearchList<ISearchResultViewModel>();
      SubTypeFilterList = new List<AssetSubType>();
      MaxNumResultsToGet = int.MaxValue;
    }

    //
    //  The search itself, run by StartSearch
    //
    public abstract void OnSearch(object sender, DoWorkEventArgs e);

    //
    //  The refresh pass, run by RefreshSearch - by default the search again
    //
    public virtual void OnRefresh(object sender, DoWorkEventArgs e)
    {
      OnSearch(sender, e);
    }

    //
    //  Query
    //
    public string Keywords { get; set; }

    //
    //  The words of the keywords - null when there are no keywords
    //
    public string[] Tokens
    {
      get
      {
        if (Keywords == null) return null;
        return Keywords.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      }
    }

    public string SortOrder { get; set; }
    public virtual bool SupportsFilenameWildcards { get { return true; } }
    public bool SupportsPaging { get; protected set; }

    //
    //  Filters and limits - no asset type in the filter list means no filtering
    //  by asset type, and the list is never null
    //
    public List<AssetType> AssetFilterList
    {
      get { return m_AssetFilterList; }
      set { m_AssetFilterList = value ?? new List<AssetType>(); }
    }
    public List<AssetSubType> SubTypeFilterList { get; set; }
    public bool Recursive { get; set; }
    public bool IncludeFolders { get; set; }
    public bool IncludeNonBrowsable { get; set; }
    public int MaxNumResultsToGet { get; set; }
    public List<ISearchFolder> MultipleSearchFolders { get; set; }
    public UserAction? UserActionFilter { get; set; }
    public string SearchFilter { get; set; }

    //
    //  UI thread used by searches that post partial results back
    //
    public Dispatcher UIThread { get; set; }

    //
    //  Results
    //
    public SearchList<ISearchResultViewModel> Results { get; private set; }
    public int TotalNumberResultsAvail { get; set; }

    //
    //  Progress from 0 to 100 - every change raises ProgressChanged
    //
    public event EventHandler<EventArgs> ProgressChanged;

    public double Progress
    {
      get { return m_Progress; }
      set
      {
        m_Progress = value;
        EventHandler<EventArgs> handler = ProgressChanged;
        if (handler != null)
        {
          handler(this, EventArgs.Empty);
        }
        NotifyPropertyChanged("Progress");
      }
    }

    //
    //  True once StopSearch has been called on the run: read by a run's own work it
    //  reports that run, read anywhere else it reports the latest run
    //
    public bool CancellationPending
    {
      get { return (m_ThreadRun.Value ?? m_Run).IsCancellationRequested; }
    }

    //
    //  Start the search on a background worker, or on the caller's thread
    //
    public virtual void StartSearch(bool bBackground)
    {
      Run(OnSearch, bBackground);
    }

    //
    //  Start the refresh pass on a background worker, or on the caller's thread
    //
    public virtual void RefreshSearch(bool bBackground)
    {
      Run(OnRefresh, bBackground);
    }

    private void Run(DoWorkEventHandler work, bool bBackground)
    {
      CancellationTokenSource run = new CancellationTokenSource();
      m_Run = run;
      if (!bBackground)
      {
        Execute(work, run, this, new DoWorkEventArgs(null));
        return;
      }

      BackgroundWorker worker = new BackgroundWorker();
      worker.WorkerSupportsCancellation = true;
      worker.DoWork += (sender, e) => Execute(work, run, sender, e);
      m_Worker = worker;
      worker.RunWorkerAsync();
    }

    //
    //  Do the work with its run remembered on the executing thread
    //
    private void Execute(DoWorkEventHandler work, CancellationTokenSource run, object sender, DoWorkEventArgs e)
    {
      CancellationTokenSource previous = m_ThreadRun.Value;
      m_ThreadRun.Value = run;
      try
      {
        work(sender, e);
      }
      finally
      {
        m_ThreadRun.Value = previous;
      }
    }

    //
    //  Cancel the search - returns whether a background search was still running
    //
    public virtual bool StopSearch()
    {
      m_Run.Cancel();
      BackgroundWorker worker = m_Worker;
      if (worker == null || !worker.IsBusy) return false;
      worker.CancelAsync();
      return true;
    }

    //
    //  Cancel and forget the results of the last search
    //
    public virtual void Reset()
    {
      StopSearch();
      Results.Clear();
      TotalNumberResultsAvail = 0;
      Progress = 0;
    }

    //
    //  Keep the results current with changes at the source - the base has nothing
    //  to watch
    //
    public virtual void ListenForChanges(bool bListen)
    {
    }

    //
    //  Disposing stops the search and the listening.
    //
    //  A finalizer of a search must not call OnDispose: it runs on the finalizer thread
    //  and in no set order, so the sub-searches, results lists, watchers and event
    //  sources that OnDispose detaches from may already have been finalized, and their
    //  events are bound to the UI thread. A search holds no unmanaged resource of its
    //  own, so there is nothing a finalizer needs to release: searches are disposed
    //  explicitly through Dispose.
    //
    protected override void OnDispose()
    {
      ListenForChanges(false);
      StopSearch();
    }
  }
}
