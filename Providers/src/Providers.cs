/*
 * Finds and holds the search providers loaded from plug-in assemblies in a "Searches" folder next
 * to this assembly, and adapts their result items for binding in WPF views. SearchProviders is a
 * process-wide singleton whose Initialize methods run several loaders at once through
 * Parallel.Invoke. Each loader returns early when its part is already filled, so a repeated call
 * only fills what is missing. Providers are created by reflection, and changes on the local
 * provider are re-raised on the singleton. Item view models wrap an ISearchResultItem, forward its
 * property changes and decide border, drag, navigation and popup behaviour per provider and asset
 * type, while SearchList raises collection events through a captured SynchronizationContext.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cyrofen.Utilities;
using Microsoft.Win32;
namespace Providers
{
	/// <summary>
	/// A list that raises a collection-change event for each change it makes. Events are delivered
	/// on the SynchronizationContext given at construction, so a list built on the UI thread can be
	/// changed from a worker while handlers still run on the UI thread. Writes made straight to the
	/// internal _list field raise no event.
	/// </summary>
	public class SearchList<T> : INotifyCollectionChanged, IEnumerable<T>, IEnumerable
	{
		public T this[int nIndex]
		{
			get
			{
				return this._list[nIndex];
			}
			set
			{
				// The old item is read before the write so the Replace event can carry the new
				// value, the old value and the index.
				T oldItem = this._list[nIndex];
				this._list[nIndex] = value;
				this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldItem, nIndex));
			}
		}

		public int Count
		{
			get
			{
				return this._list.Count;
			}
		}

		/// <summary>
		/// Captures the constructing thread's context; on a thread with no context this is null,
		/// and Notify then raises events on whichever thread changed the list.
		/// </summary>
		public SearchList() : this(SynchronizationContext.Current)
		{
		}

		/// <summary>
		/// The synchronization context
		/// </summary>
		private SynchronizationContext _synchronizationContext;

    public event NotifyCollectionChangedEventHandler CollectionChanged;

    /// <summary>
    /// The list
    /// </summary>
    internal List<T> _list = new List<T>();

    public SearchList(SynchronizationContext synchronizationContext)
		{
			this._synchronizationContext = synchronizationContext;
		}

		public void Clear()
		{
			this._list.Clear();
			this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public int IndexOf(T item)
		{
			return this._list.IndexOf(item);
		}

		public bool Exists(Predicate<T> match)
		{
			return this._list.Exists(match);
		}

		public int FindIndex(Predicate<T> match)
		{
			return this._list.FindIndex(match);
		}

		public void Add(T item)
		{
			// The index is taken before adding, so it is the new item's position, e.g. 3 when the
			// list held three items.
			int nIndex = this._list.Count;
			this._list.Add(item);
			this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, nIndex));
		}

		public void AddRange(SearchList<T> collection)
		{
			// Passes the other list's inner storage, so the event reports those same item objects.
			this.AddRange(collection._list);
		}

		public void AddRange(List<T> collection)
		{
			// The start index is the old count, and one Add event carries all new items; adding
			// two items to a list of five reports them at index 5.
			int nStartIndex = this._list.Count;
			this._list.AddRange(collection);
			this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, collection, nStartIndex));
		}

		public void RemoveAt(int nIndex)
		{
			// Out-of-range indexes, negative ones included, are ignored with no exception and no
			// event.
			if (nIndex >= 0 && nIndex < this._list.Count)
			{
				// The item is read before removal so the Remove event can name it along with its
				// former index.
				T removedItem = this[nIndex];
				this._list.RemoveAt(nIndex);
				this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItem, nIndex));
			}
		}

		public void Sort(IComparer<T> comparer)
		{
			// Sorting moves many items at once, so listeners get a Reset and must reread the whole
			// list.
			this._list.Sort(comparer);
			this.Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Raises the event synchronously: Send blocks until the handler has run on the captured
		/// context, so the list and its handlers stay in step. With no subscriber nothing is
		/// dispatched.
		/// </summary>
		internal void Notify(NotifyCollectionChangedEventArgs change)
		{
			if (this.CollectionChanged != null)
			{
				if (this._synchronizationContext != null)
				{
					this._synchronizationContext.Send(delegate(object e)
					{
						this.CollectionChanged(this, change);
					}, null);
				}
				else
				{
					this.CollectionChanged(this, change);
				}
			}
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			// Enumerates the inner List<T>, so changing the list during a foreach throws as
			// List<T> enumerators do.
			return this._list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this._list.GetEnumerator();
		}
	}

	/// <summary>
	/// Map the ISI media keys found in the registry under HKLM\Software\Cyrofen\Media\
	/// to the actual drive paths.
	/// This is used to detect the media (and possibly missing media) of DB's
	/// </summary>
	public class MediaKeys
	{
		/// <summary>
		/// The key map
		/// </summary>
		public static Hashtable KeyMap;
    
    public MediaKeys()
    {
    }

    /// <summary>
    /// The static constructor runs once, before the first use of KeyMap, and fills it from each
    /// subkey of the Media key. Any registry failure leaves the map empty or partial rather than
    /// throwing from the type initializer.
    /// </summary>
    static MediaKeys()
		{
			MediaKeys.KeyMap = new Hashtable();
			try
			{
				string name = "SOFTWARE\\Cyrofen\\Media";
				string contentKeyName = "Cyrofen Content";
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(name);
				if (registryKey != null)
				{
					string[] subKeyNames = registryKey.GetSubKeyNames();
					foreach (string subKeyName in subKeyNames)
					{
						RegistryKey subKey = null;
						try
						{
							subKey = registryKey.OpenSubKey(subKeyName);
							if (subKey != null)
							{
								string volumeLabel = (string)subKey.GetValue("VolumeLabel");
								// Trailing backslashes are trimmed, so a Path of "E:\" is stored
								// as "E:". A subkey with no Path value throws here and is skipped
								// by the inner catch.
								string path = ((string)subKey.GetValue("Path")).TrimEnd(new char[]
								{
									'\\'
								});
								// The first subkey with a given label wins. Later duplicates fall
								// to the else branch and are kept only when the subkey is the
								// content key itself.
								if (volumeLabel != null && path != null && !MediaKeys.KeyMap.ContainsKey(volumeLabel))
								{
									MediaKeys.KeyMap.Add(volumeLabel, path);
								}
								else
								{
									// The content subkey is stored under its own name, so it can
									// be found even when its volume label is missing or already
									// taken.
									if (subKeyName == contentKeyName && !MediaKeys.KeyMap.ContainsKey(contentKeyName))
									{
										MediaKeys.KeyMap.Add(contentKeyName, path);
									}
								}
							}
						}
						catch
						{
						}
						finally
						{
							// The subkey is closed whether or not its values could be read.
							if (subKey != null)
								subKey.Close();
						}
					}
					registryKey.Close();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Singleton holding every search provider the application uses: local file search, website
	/// search, the online content provider, the sorted online library providers, and one disc
	/// provider per media entry. The Initialize methods must run before callers read these members;
	/// until then the single providers are null and the lists are empty.
	/// </summary>
	public sealed class SearchProviders : PropertyChangeNotifier
	{
		public List<IProvider> OnlineLibraryProviders { get; private set; }

		public List<IProvider> ContentDiscProviders { get; private set; }

		/// <summary>
		/// Library providers that are not registerable. They are collected during library discovery
		/// and later appended after the disc providers.
		/// </summary>
		private List<IProvider> LegacyContentDiscProviders { get; set; }

		public IProvider LocalSearchProvider { get; private set; }

		public IProvider WebSiteSearchProvider { get; private set; }

		public IProvider CyrofenContentSearchProvider { get; private set; }

		/// <summary>
		/// Prevents a default instance of the <see cref="SearchProviders"/> class from being created.
		/// </summary>
		private SearchProviders()
		{
			// Raises the process-wide per-host connection limit to 100 only when it is below 5. In
			// that same case it turns off Expect: 100-continue, so requests with a body don't wait
			// for an interim reply.
			if (ServicePointManager.DefaultConnectionLimit < 5)
			{
				ServicePointManager.DefaultConnectionLimit = 100;
				ServicePointManager.Expect100Continue = false;
			}
			this.OnlineLibraryProviders = new List<IProvider>();
			this.ContentDiscProviders = new List<IProvider>();
			this.LegacyContentDiscProviders = new List<IProvider>();
		}

		/// <summary>
		/// Initializes the specified box information.
		/// </summary>
		/// <param name="boxInfo">The box information.</param>
		public void Initialize(AppBoxInfo boxInfo, bool ContentOnline)
		{
			// Read before the loaders run, because InitializeMediaCollection fills this list;
			// checking afterwards would never find it empty.
			bool bHadContentDiscProviders = this.ContentDiscProviders.Count > 0;
			Logger.Log("SearchProviders - Initialize- 1");
			// Parallel.Invoke returns only when all five loaders have finished, and a throw from
			// any of them surfaces here as an AggregateException. The disc loader treats online or
			// network content as usable when there is no internet access or ContentOnline is set.
			Parallel.Invoke(() => this.InitializeLocalSearchProvider(), () => this.InitializeWebSiteSearchProvider(), () => this.InitializeOnlineLibraryProviders(boxInfo.CanUseInternet), () => this.InitializeCyrofenContentSearchProvider(boxInfo.CanUseInternet && ContentOnline, boxInfo.AppLangDir), () => this.InitializeMediaCollection(boxInfo.Media, boxInfo.AppLangDir, !boxInfo.CanUseInternet || ContentOnline));
			Logger.Log("SearchProviders - Initialize- 2");
			// Legacy providers are appended only on the call that first filled the disc list, so
			// later calls don't add them twice.
			if (!bHadContentDiscProviders)
			{
				this.ContentDiscProviders.AddRange(this.LegacyContentDiscProviders);
			}
			// Runs after the loaders so the local provider exists. It is set on every call, which
			// lets a new language reach an already loaded provider.
			this.LocalSearchProvider.Language = boxInfo.AppLangDir;
			base.NotifyPropertyChanged("OnlineLibraryProviders");
		}

		/// <summary>
		/// Initializes the specified box information.
		/// </summary>
		/// <param name="boxInfo">The box information.</param>
		public void MinimalInitialize(AppBoxInfo boxInfo, bool ContentOnline)
		{
			// Loads only the local and content providers; the library, website and disc providers
			// stay as they were.
			Parallel.Invoke(() => this.InitializeLocalSearchProvider(), () => this.InitializeCyrofenContentSearchProvider(boxInfo.CanUseInternet && ContentOnline, boxInfo.AppLangDir));
			this.LocalSearchProvider.Language = boxInfo.AppLangDir;
		}

		/// <summary>
		/// Initializes the independent IPM providers.
		/// </summary>
		public void InitializeIPMIndependentProviders(AppBoxInfo boxInfo)
		{
			Logger.Log("SearchProviders - InitializeIPMIndependentProviders - Start");
			// The steps of Initialize that don't depend on content settings;
			// InitializeIPMDependentProviders supplies the rest.
			Parallel.Invoke(() => this.InitializeLocalSearchProvider(), () => this.InitializeWebSiteSearchProvider(), () => this.InitializeOnlineLibraryProviders(boxInfo.CanUseInternet));
			this.LocalSearchProvider.Language = boxInfo.AppLangDir;
			Logger.Log("SearchProviders - InitializeIPMIndependentProviders - End");
		}

		/// <summary>
		/// Initializes the IPM dependent providers.
		/// </summary>
		/// <param name="boxInfo">The box information.</param>
		/// <param name="ContentOnline">if set to <c>true</c> [content online].</param>
		public void InitializeIPMDependentProviders(AppBoxInfo boxInfo, bool ContentOnline)
		{
			Parallel.Invoke(() => this.InitializeCyrofenContentSearchProvider(boxInfo.CanUseInternet && ContentOnline, boxInfo.AppLangDir), () => this.InitializeMediaCollection(boxInfo.Media, boxInfo.AppLangDir, !boxInfo.CanUseInternet || ContentOnline));
			// Unlike Initialize, this appends the legacy providers on every call.
			this.ContentDiscProviders.AddRange(this.LegacyContentDiscProviders);
		}

		/// <summary>
		/// Initializes the online library providers.
		/// </summary>
		/// <param name="bCanUseInternet">if set to <c>true</c> the machine is operational and able to connection to the internet.</param>
		private void InitializeOnlineLibraryProviders(bool bCanUseInternet)
		{
			// Loading runs once. A non-empty list makes later calls return at once, even if
			// internet access has changed since.
			if (this.OnlineLibraryProviders.Count == 0)
			{
				Logger.Log("SearchProviders - InitializeOnlineLibraryProviders - Start");
				// Concurrent bags are used because the parallel loop body adds from several
				// threads. Their order is arbitrary, which is why both lists are sorted
				// afterwards.
				ConcurrentBag<IProvider> results = new ConcurrentBag<IProvider>();
				ConcurrentBag<IProvider> legacyResults = new ConcurrentBag<IProvider>();
				try
				{
					string path = Path.Combine(Path.GetDirectoryName(base.GetType().Assembly.Location), "Searches");
					if (Directory.Exists(path))
					{
						// Each matching DLL is handled on a pool thread. If a DLL fails to load,
						// or throws while a provider is created, its remaining types are lost and
						// the loop moves on. The pattern also matches the local, web, online and
						// clipart DLLs, but their types are kept only if they carry the attribute
						// and report IsLibrary.
						Parallel.ForEach<string>(Directory.GetFiles(path, "Search*.dll"), delegate(string dll)
						{
							try
							{
								Assembly assembly = Assembly.LoadFrom(dll);
								foreach (Type type in assembly.GetExportedTypes())
								{
									// The attribute is the opt-in marker; exported types without
									// it are never instantiated.
									if (type.GetCustomAttributes(typeof(SearchProviderAttribute), true).Length != 0)
									{
										IProvider provider = this.CreateProvider(assembly, type.FullName);
										if (provider.IsLibrary)
										{
											Logger.Log("SearchProviders - InitializeOnlineLibraryProviders - " + provider.Title);
											// Registerable providers need the internet and are
											// dropped when offline. Non-registerable ones are kept
											// in either case as legacy providers.
											if (provider.IsRegisterable)
											{
												if (bCanUseInternet)
												{
													results.Add(provider);
												}
											}
											else
											{
												legacyResults.Add(provider);
											}
										}
									}
								}
							}
							catch (Exception)
							{
							}
						});
					}
				}
				catch (Exception)
				{
				}
				// The lists are replaced, not cleared, so a list reference taken before this call
				// keeps its old contents.
				this.OnlineLibraryProviders = new List<IProvider>(results.ToArray());
				this.OnlineLibraryProviders.Sort((IProvider p1, IProvider p2) => string.Compare(p1.Title, p2.Title));
				this.LegacyContentDiscProviders = new List<IProvider>(legacyResults.ToArray());
				// The arguments are swapped, so legacy providers end up in descending title order
				// while library providers ascend.
				this.LegacyContentDiscProviders.Sort((IProvider p1, IProvider p2) => string.Compare(p2.Title, p1.Title));
				Logger.Log("SearchProviders - InitializeOnlineLibraryProviders - End");
			}
		}

		private void InitializeLocalSearchProvider()
		{
			// Loaded once; if SearchLocal.dll is absent the property stays null.
			if (this.LocalSearchProvider == null)
			{
				Logger.Log("SearchProviders - InitializeLocalSearchProvider - Start");
				string searchesFolder = Path.Combine(Path.GetDirectoryName(base.GetType().Assembly.Location), "Searches");
				string path = Path.Combine(searchesFolder, "SearchLocal.dll");
				if (File.Exists(path))
				{
					Assembly assembly = Assembly.LoadFrom(path);
					this.LocalSearchProvider = this.CreateProvider(assembly, "SearchLocal.LocalProvider");
					Logger.Log("SearchProviders - InitializeLocalSearchProvider - End");
				}
			}
		}

		private void InitializeWebSiteSearchProvider()
		{
			// Follows the same load-once pattern from SearchWeb.dll, leaving the property null
			// when the file is absent.
			if (this.WebSiteSearchProvider == null)
			{
				Logger.Log("SearchProviders - InitializeWebSiteSearchProvider - Start");
				string searchesFolder = Path.Combine(Path.GetDirectoryName(base.GetType().Assembly.Location), "Searches");
				string path = Path.Combine(searchesFolder, "SearchWeb.dll");
				if (File.Exists(path))
				{
					Assembly assembly = Assembly.LoadFrom(path);
					this.WebSiteSearchProvider = this.CreateProvider(assembly, "SearchWeb.WebSiteProvider");
					Logger.Log("SearchProviders - InitializeWebSiteSearchProvider - End");
				}
			}
		}

		/// <summary>
		/// Public so it can be called on its own. Once set, the provider is never replaced, so a
		/// later call with a different bCanUseInternet keeps the first choice.
		/// </summary>
		public void InitializeCyrofenContentSearchProvider(bool bCanUseInternet, string language)
		{
			Logger.Log("SearchProviders - InitializeCyrofenContentSearchProvider - Start");
			if (this.CyrofenContentSearchProvider == null)
			{
				string searchesFolder = Path.Combine(Path.GetDirectoryName(base.GetType().Assembly.Location), "Searches");
				string path = Path.Combine(searchesFolder, "SearchOnline.dll");
				if (File.Exists(path))
				{
					Assembly assembly = Assembly.LoadFrom(path);
					// With internet access the online type is created, otherwise the network type
					// from the same assembly; either one gets the language.
					if (bCanUseInternet)
					{
						this.CyrofenContentSearchProvider = this.CreateProvider(assembly, "SearchOnline.OnlineProvider");
					}
					else
					{
						this.CyrofenContentSearchProvider = this.CreateProvider(assembly, "SearchOnline.NetworkProvider");
					}
					this.CyrofenContentSearchProvider.Language = language;
					Logger.Log("SearchProviders - InitializeCyrofenContentSearchProvider - End");
				}
			}
		}

		private void InitializeMediaCollection(MediaCollection media, string language, bool CanUseOnlineOrNetworkContent)
		{
			// Runs only while no disc providers exist.
			if (this.ContentDiscProviders.Count == 0)
			{
				Logger.Log("SearchProviders - InitializeMediaCollection - Start");
				string searchesFolder = Path.Combine(Path.GetDirectoryName(base.GetType().Assembly.Location), "Searches");
				string path = Path.Combine(searchesFolder, "SearchClipart.dll");
				if (File.Exists(path))
				{
					Assembly assembly = Assembly.LoadFrom(path);
					bool bFirstDisc = true;
					foreach (Disc disc in media)
					{
                // A disc with no database name is accepted; otherwise its database file must exist
                // in the Searches folder, or the disc gets no provider.
                if (disc.Database == null || File.Exists(Path.Combine(searchesFolder, disc.Database)))
                {
                    Logger.Log("SearchProviders - InitializeMediaCollection - 2 " + disc.Label);
                    // Each accepted disc gets its own provider instance from the clipart assembly.
                    IProvider provider = this.CreateProvider(assembly, "SearchClipart.ClipartProvider");
                    Logger.Log("SearchProviders - InitializeMediaCollection - 3 " + disc.Label);
                    provider.Language = language;
                    this.ContentDiscProviders.Add(provider);
                    // Only the first accepted disc is marked always visible, and only when online
                    // or network content can't be used. For example, with discs A and B and no
                    // usable online content, A is visible and B is not.
                    provider.IsAlwaysVisible = (bFirstDisc && !CanUseOnlineOrNetworkContent);
                    bFirstDisc = false;
                    // The provider must implement the disc-provider interface, or the cast throws.
                    // The disc is attached after the provider is already in the list.
                    ICyrofenContentDiscProvider discProvider = (ICyrofenContentDiscProvider)provider;
                    discProvider.ContentDiscInfo = disc;
                }
					}
					Logger.Log("SearchProviders - InitializeMediaCollection - End");
				}
			}
		}

		private IProvider CreateProvider(Assembly assembly, string providerName)
		{
			// Creates the type by full name with its public parameterless constructor.
			// CreateInstance gives null when the name isn't found, and that null is returned as
			// is.
			IProvider provider = (IProvider)assembly.CreateInstance(providerName);
			if (provider is INotifyPropertyChanged)
			{
				INotifyPropertyChanged notifyPropertyChanged = (INotifyPropertyChanged)provider;
				// Providers that raise PropertyChanged are subscribed to the singleton's handler;
				// the shown code never removes that subscription.
				notifyPropertyChanged.PropertyChanged += this.ProviderPropertyChanged;
			}
			return provider;
		}

		private void ProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			IProvider provider = (IProvider)sender;
			// Only changes from the local provider are forwarded, matched by Guid, and they appear
			// as a change of the LocalSearchProvider property.
			if (this.LocalSearchProvider != null && provider.Guid == this.LocalSearchProvider.Guid)
			{
				base.NotifyPropertyChanged("LocalSearchProvider");
			}
		}

		public IProvider FindProviderById(Guid providerID)
		{
			// Lookup order: the file-system id always maps to the local provider, then the content
			// provider is matched by its Guid, then the online library providers. Any other id
			// returns the website provider, so an unknown id doesn't yield null.
			IProvider result;
			if (providerID == SearchProviders.kFileSystemProviderGuid)
			{
				result = this.LocalSearchProvider;
			}
			else
			{
				if (this.CyrofenContentSearchProvider != null && providerID == this.CyrofenContentSearchProvider.Guid)
				{
					result = this.CyrofenContentSearchProvider;
				}
				else
				{
					foreach (IProvider provider in this.OnlineLibraryProviders)
					{
                if (providerID == provider.Guid)
                {
                    return provider;
                }
					}
					result = this.WebSiteSearchProvider;
				}
			}
			return result;
		}

		public static SearchProviders Instance
		{
			get
			{
				// Created eagerly by the static readonly initializer, so all threads share one
				// instance without locking.
				return SearchProviders._Instance;
			}
		}

		/// <summary>
		/// Fixed id of the local file-system provider, checked first in FindProviderById.
		/// </summary>
		public static Guid kFileSystemProviderGuid = new Guid("6253a437-710e-4bda-9e51-052b9f3f41c1");

		public static Guid kCyrofenContentGuid = new Guid("964c5adf-6062-4225-ab93-0b883a5543e2");

		/// <summary>
		/// The _ instance
		/// </summary>
		private static readonly SearchProviders _Instance = new SearchProviders();
	}

	/// <summary>
	/// Class SearchProviderAttribute.
	/// </summary>
	public class SearchProviderAttribute : Attribute
	{
	}

	/// <summary>
	/// Defines the file system search results item
	/// </summary>
	public class FileSystemItemViewModel : ItemViewModel
	{
		public string FileSize
		{
			get
			{
				long fileSize = base.Model.FileSize;
				// Size in whole kilobytes, truncated: 1536 bytes gives "1" and 1000 gives "0". A
				// negative size means unknown and yields null.
				return (fileSize < 0L) ? null : (fileSize / 1024L).ToString();
			}
		}

		public override string Title
		{
			get
			{
				string result;
				// A localized title passed to the constructor overrides the model's title until
				// Title is set.
				if (this.m_LocalizedTitle != null)
				{
					result = this.m_LocalizedTitle;
				}
				else
				{
					result = base.Title;
				}
				return result;
			}
			set
			{
				// The localized title is cleared first so the new value shows; otherwise the
				// getter would keep returning the localized one.
				this.m_LocalizedTitle = null;
				base.Title = value;
			}
		}

		public override bool IsBorderVisible
		{
			get
			{
				string targetPath = base.TargetPath;
				FileSystemItem fsItem = base.Model as FileSystemItem;
				// A border is shown for placeholder thumbnails, or when a composite preview exists
				// and the target isn't an .ico, .otf or .ttf file, compared case-insensitively.
				return fsItem.ShowingNoImageThumb || fsItem.ShowingEmptyThumb || (this.IsCompositeAvailable && string.Compare(Path.GetExtension(targetPath), ".ico", true) != 0 && string.Compare(Path.GetExtension(targetPath), ".otf", true) != 0 && string.Compare(Path.GetExtension(targetPath), ".ttf", true) != 0);
			}
		}

		public override bool IsCompositeAvailable
		{
			get
			{
				string targetPath = base.TargetPath;
				bool result;
				if (File.Exists(targetPath))
				{
					AssetType assetType = base.Model.AssetType;
					// True for existing files whose asset type is not one of the excluded kinds;
					// Fill is not among them, so it counts as available.
					result = (assetType != AssetType.Vector && assetType != AssetType.Photo && assetType != AssetType.Font && assetType != AssetType.Template && assetType != AssetType.VectorPattern && assetType != AssetType.BitmapPattern && assetType != AssetType.ImageList && assetType != AssetType.PhotoFrame && assetType != AssetType.PhotoObject) || assetType == AssetType.Fill;
				}
				else
				{
					result = false;
				}
				return result;
			}
		}

		public bool IsPathAvailable
		{
			get
			{
				bool result;
				// A bare UNC server name such as \\server has no backslash after position 2, so it
				// counts as available without touching the network.
				if (base.Model.URI.StartsWith("\\\\") && base.Model.URI.IndexOf("\\", 2) == -1)
				{
					result = true;
				}
				else
				{
					// A drive root such as C:\ equals its own directory root and counts as
					// available. Other paths need their root and the file or folder itself to
					// exist.
					string directoryRoot = Directory.GetDirectoryRoot(base.Model.URI);
					if (directoryRoot == base.Model.URI)
					{
						result = true;
					}
					else
					{
						result = (Directory.Exists(directoryRoot) && (File.Exists(base.Model.URI) || Directory.Exists(base.Model.URI)));
					}
				}
				return result;
			}
		}

		public override bool CanNavigateTo
		{
			get
			{
				// Navigation needs both an available provider and a target that exists on disk as
				// a file or a folder.
				return base.Provider.IsAvailable && (File.Exists(base.TargetPath) || Directory.Exists(base.TargetPath));
			}
		}

		public override bool IsDraggable
		{
			get
			{
				return File.Exists(base.TargetPath) || Directory.Exists(base.TargetPath);
			}
		}

		public override bool SupportsActionPopup
		{
			get
			{
				// Any item with a known asset type offers the action popup, whatever the
				// provider's setting.
				return base.Model.AssetType != AssetType.Undefined;
			}
		}

		/// <summary>
		/// Initializes a new instance of the<see cref="FileSystemItemViewModel"/> class.
		/// </summary>
		/// <param name="path">The path.</param>
		public FileSystemItemViewModel(string path, string shortCutTargetPath = null, string localizedTitle = null) : base(SearchProviders.Instance.LocalSearchProvider, FileSystemItemViewModel.CreateModel(path))
		{
			// When no target is supplied, the path is resolved as a shortcut here; passing one
			// skips that lookup.
			if (shortCutTargetPath == null)
			{
				shortCutTargetPath = FileUtils.GetShortCutTargetPath(path);
			}
			base.ShortCutTargetPath = shortCutTargetPath;
			this.m_LocalizedTitle = localizedTitle;
		}

		/// <summary>
		/// Initializes a new instance of the<see cref="FileSystemItemViewModel"/> class.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="path">The path.</param>
		public FileSystemItemViewModel(IProvider provider, string path) : base(provider, FileSystemItemViewModel.CreateModel(path))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileSystemItemViewModel"/> class.
		/// </summary>
		/// <param name="fsModel">The filesystem model.</param>
		public FileSystemItemViewModel(FileSystemItem fsModel) : base(SearchProviders.Instance.LocalSearchProvider, fsModel)
		{
			// The shortcut target is always resolved from the model's URI.
			base.ShortCutTargetPath = FileUtils.GetShortCutTargetPath(fsModel.URI);
		}

		/// <summary>
		/// Creates the model.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>ISearchResultItem.</returns>
		private static ISearchResultItem CreateModel(string path)
		{
			ISearchResultItem result;
			// Existing directories become folder models; anything else, including a missing path,
			// becomes a file item.
			if (Directory.Exists(path))
			{
				result = new FileSystemFolder(path);
			}
			else
			{
				result = new FileSystemItem(path);
			}
			return result;
		}

		private string m_LocalizedTitle = null;
	}

	public class SortSearchResultsByTitle : IComparer<ISearchResultViewModel>
	{
		public int Compare(ISearchResultViewModel item1, ISearchResultViewModel item2)
		{
			// Compares titles case-insensitively under the current culture, so "apple" and "Apple"
			// compare equal.
			return string.Compare(item1.Title, item2.Title, true);
		}
	}

	/// <summary>
	/// Defines a results product in the search gallery.
	/// It acts as an UI adapter to decouple the search result items (video, stock, etc) from the UI.
	/// </summary>
	public abstract class ItemViewModel : PropertyChangeNotifier, ISearchResultViewModel
	{
		/// <summary>
		/// Set once in the constructor and disposed in OnDispose.
		/// </summary>
		private ISearchResultItem m_Model;

		private bool m_IsRenaming = false;

		private bool m_IsBeingCut = false;

		private Visibility m_Visibility = Visibility.Visible;

		private ISearchResultViewModel m_ItemForSCI = null;

		private int m_Progress = 0;

		private bool m_bIsFontFile = false;

		~ItemViewModel()
		{
		}

		/// <summary>
		/// Initializes a new instance of the<see cref="ItemViewModel"/> class.
		/// </summary>
		/// <param name="provider">The parent provider.</param>
		/// <param name="model">The underlying item model.</param>
		public ItemViewModel(IProvider provider, ISearchResultItem model)
		{
			this.Provider = provider;
			this.m_Model = model;
			// Computed once from the file name. Folders never count as fonts, and NotifyFontChange
			// relies on this flag.
			this.m_bIsFontFile = (!(model is ISearchFolder) && FontUtils.IsFontFile(model.FileName));
			PropertyChangeNotifier itemNotifier = this.m_Model as PropertyChangeNotifier;
			if (itemNotifier != null)
			{
				// Model changes are relayed through ModelPropertyChanged; the handler is removed
				// in OnDispose.
				itemNotifier.PropertyChanged += this.ModelPropertyChanged;
			}
		}

		protected override void OnDispose()
		{
			base.OnDispose();
			// Unsubscribes before disposing the model, so this instance stops hearing it. The
			// model is disposed here, so the view model owns it.
			PropertyChangeNotifier itemNotifier = this.Model as PropertyChangeNotifier;
			if (itemNotifier != null)
			{
				itemNotifier.PropertyChanged -= this.ModelPropertyChanged;
				itemNotifier.Dispose();
			}
		}

		public IProvider Provider { get; private set; }

		public ISearchResultItem Model
		{
			get
			{
				return this.m_Model;
			}
		}

		public virtual string Title
		{
			get
			{
				// Each read also copies the model title into DisplayName.
				this.DisplayName = this.Model.Title;
				return this.DisplayName;
			}
			set
			{
				this.Model.Title = value;
				base.NotifyPropertyChanged("Title");
			}
		}

		public string Description
		{
			get
			{
				string description;
				// The description is hidden while the installed-font icon is shown.
				if (this.IsInstalledIconVisible)
				{
					description = null;
				}
				else
				{
					description = this.Model.Description;
				}
				return description;
			}
		}

		public virtual string FileName
		{
			get
			{
				return this.Model.FileName;
			}
			set
			{
				this.Model.FileName = value;
				base.NotifyPropertyChanged("FileName");
			}
		}

		public string URI
		{
			get
			{
				return this.Model.URI;
			}
			set
			{
				this.Model.URI = value;
				base.NotifyPropertyChanged("URI");
				// Title is raised as well so bindings reread it after the URI changes.
				base.NotifyPropertyChanged("Title");
			}
		}

		public string ShortCutTargetPath { get; protected set; }

		public string TargetPath
		{
			get
			{
				// Shortcut items resolve to their target; other items use their own URI.
				return (this.ShortCutTargetPath != null) ? this.ShortCutTargetPath : this.URI;
			}
		}

		public object Thumbnail
		{
			get
			{
				object result;
				if (this.Model == null)
				{
					result = null;
				}
				else
				{
					object thumbnail = this.Model.Thumbnail;
					// Raised on each read so border logic that depends on thumbnail state is
					// re-evaluated after the thumbnail is fetched.
					base.NotifyPropertyChanged("IsBorderVisible");
					result = thumbnail;
				}
				return result;
			}
		}

		public object Composite
		{
			get
			{
				return this.Model.Composite;
			}
		}

		public object TiledPreview
		{
			get
			{
				return this.Model.TiledPreview;
			}
		}

		public virtual bool IsCompositeAvailable
		{
			get
			{
				return true;
			}
		}

		public object FullImage
		{
			get
			{
				return this.Model.FullImage;
			}
		}

		public bool IsRenaming
		{
			get
			{
				return this.m_IsRenaming;
			}
			set
			{
				this.m_IsRenaming = value;
				base.NotifyPropertyChanged("IsRenaming");
			}
		}

		public bool IsBeingCut
		{
			get
			{
				return this.m_IsBeingCut;
			}
			set
			{
				this.m_IsBeingCut = value;
				base.NotifyPropertyChanged("IsBeingCut");
			}
		}

		public Visibility Visible
		{
			get
			{
				return this.m_Visibility;
			}
			set
			{
				this.m_Visibility = value;
				// Hidden and Collapsed are both greater than Visible, so either one frees the
				// model's image memory. No change event is raised for this property.
				if (this.m_Visibility > Visibility.Visible)
				{
					this.Model.ClearImageMemory();
				}
			}
		}

		public virtual bool IsBorderVisible
		{
			get
			{
				return true;
			}
		}

		public virtual bool CanNavigateTo
		{
			get
			{
				return false;
			}
		}

		public virtual bool IsDraggable
		{
			get
			{
				return true;
			}
		}

		public ISearchResultViewModel ItemForSCI
		{
			get
			{
				ISearchResultViewModel result;
				// With nothing assigned, the item stands for itself.
				if (this.m_ItemForSCI == null)
				{
					result = this;
				}
				else
				{
					result = this.m_ItemForSCI;
				}
				return result;
			}
			set
			{
				this.m_ItemForSCI = value;
			}
		}

		public void NotifyFontChange()
		{
			// Only items recognized as font files at construction raise these updates.
			if (this.m_bIsFontFile)
			{
				base.NotifyPropertyChanged("Description");
				base.NotifyPropertyChanged("IsInstalledIconVisible");
			}
		}

		public bool IsInstalledIconVisible
		{
			get
			{
				bool result;
				if (this.Model is ISearchFolder)
				{
					result = false;
				}
				else
				{
					// Navigable items are checked at their own URI; others at the path FileUtils
					// gives for a downloaded copy of the file name.
					string fontFilePath = this.CanNavigateTo ? this.Model.URI : FileUtils.DownloadContentFileName(this.Model.FileName);
					result = (FontUtils.IsFontFile(fontFilePath) && FontUtils.IsFontFileInstalled(fontFilePath));
				}
				return result;
			}
		}

		public void UpdateThumbnail()
		{
			// Cached image memory is cleared first, then Thumbnail and IsBorderVisible are
			// announced so bindings reread them.
			this.Model.ClearImageMemory();
			base.NotifyPropertyChanged("Thumbnail");
			base.NotifyPropertyChanged("IsBorderVisible");
		}

		private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Maps model property names to this view model's: Title and Thumbnail pass through by
			// name, LargeImageUrl is announced as Composite, and any other name is dropped.
			if (e.PropertyName == "Title")
			{
				base.NotifyPropertyChanged("Title");
			}
			if (e.PropertyName == "Thumbnail")
			{
				base.NotifyPropertyChanged("Thumbnail");
			}
			if (e.PropertyName == "LargeImageUrl")
			{
				base.NotifyPropertyChanged("Composite");
			}
		}

		public virtual bool AllowModification
		{
			get
			{
				return this.Provider.AllowItemsModification;
			}
		}

		public virtual bool CanListProperties
		{
			get
			{
				return this.Provider.AllowListingItemProperties;
			}
		}

		public virtual bool CanAddToFavorites
		{
			get
			{
				// Only folders can be added to favorites, and only if the provider allows it.
				return this.Provider.AllowAddingItemsToFavorites && this.Model is ISearchFolder;
			}
		}

		public virtual bool SupportsActionPopup
		{
			get
			{
				return this.Provider.SupportsActionPopup;
			}
		}

		public virtual bool ProgressCallback(long position, long total)
		{
			bool result;
			// A zero or negative total means the length is unknown; Progress is left unchanged and
			// false is returned.
			if (total > 0L)
			{
				// Percent complete, rounded up and computed in decimal: position 1 of total 3
				// gives 33.33, stored as 34, and position equal to total gives 100.
				this.Progress = (int)Math.Ceiling((decimal)(position * 100L) / total);
				base.NotifyPropertyChanged("Progress");
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		public virtual int Progress
		{
			get
			{
				return this.m_Progress;
			}
			set
			{
				// Setting Progress raises no event; ProgressCallback raises it after writing.
				this.m_Progress = value;
			}
		}
	}

	public class WebItemViewModel : ItemViewModel
	{
		public Uri Logo { get; set; }

		public override bool IsBorderVisible
		{
			get
			{
				bool result;
				// Folders and fonts never get a border; other items get one only when a large
				// image URL exists.
				if (base.Model is WebItemFolder)
				{
					result = false;
				}
				else
				{
					if (base.Model.AssetType == AssetType.Font)
					{
						result = false;
					}
					else
					{
						result = (base.Model.LargeImageUrl != null);
					}
				}
				return result;
			}
		}

		public bool IsContentOnlineIconVisible
		{
			get
			{
				// Items whose URI ends in .cdt, in any letter case, show the content-online icon.
				return Path.GetExtension(base.Model.URI).ToLower() == ".cdt";
			}
		}

		public override bool CanNavigateTo
		{
			get
			{
				// Non-folder items from the content provider can't be navigated; everything else
				// follows the provider's availability.
				bool fakeFolder = !(base.Model is WebItemFolder) && base.Provider == SearchProviders.Instance.CyrofenContentSearchProvider;
				return base.Provider.IsAvailable && !fakeFolder;
			}
		}

		public override bool IsDraggable
		{
			get
			{
				bool result;
				// Folders follow the provider's AllowFoldersDrag setting. Items of the listed
				// asset types are never draggable, and all other items are.
				if (base.Model is WebItemFolder)
				{
					result = base.Provider.AllowFoldersDrag;
				}
				else
				{
					switch (base.Model.AssetType)
					{
					case AssetType.Extension:
					case AssetType.Plugin:
					case AssetType.Application:
					case AssetType.Plan:
					case AssetType.AdSpace:
						return false;
					}
					result = true;
				}
				return result;
			}
		}

		public override bool SupportsActionPopup
		{
			get
			{
				// Folders never offer the action popup; other items follow the provider.
				return !(base.Model is WebItemFolder) && base.Provider.SupportsActionPopup;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebItemViewModel" /> class.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="itemModel">The item model.</param>
		public WebItemViewModel(IProvider provider, WebItem itemModel) : base(provider, itemModel)
		{
		}
	}
}
