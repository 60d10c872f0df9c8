/*
 * Treats a provider web item as a browsable folder whose children come from the provider's own
 * search. Reading Subfolders before loading runs a synchronous, non-recursive search on this
 * folder. SetSubfolders stores a list only when none is loaded yet and marks the folder loaded;
 * Subfolders never sets that flag itself. The folder's path and display name are its URI, its file
 * name is its title, and transfers and downloads are refused.
 */
using System;
using System.Linq;
using Cyrofen.Utilities;
using System.IO;
using System.Windows;
using PeldavelInterop;
using System.Security.Cryptography;

namespace Providers
{
	// does not have to be derived from WebItem. just doing this to work with
	// existing code.
	public class WebItemFolder : WebItem, ISearchFolder
	{
		protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();


		/// <summary>
		/// The title doubles as the base file name, while compositeURI and thumbURI become the
		/// large and small image URLs.
		/// </summary>
		public WebItemFolder(IProvider provider, string id, string title, string description,
				string uri, string compositeURI, string thumbURI) :
				base(provider, id, title, AssetType.Unknown, description, uri, compositeURI, thumbURI, title)
		{
			AreChildrenLoaded = false;

		} // WebItemFolder


		//------------------------------------------------------------
		// ISearchFolder implementation
		//------------------------------------------------------------

		public virtual bool HasChildren
		{
			get
			{
				// Before loading, true is returned rather than running the search just to count
				// children.
				if (!AreChildrenLoaded)
				{
					return true;
				}

				return Subfolders.Count > 0;
			} // HasChildren
		} // HasChildren

		public virtual bool LoadChildrenOnDemand
		{
			get
			{
				return true;
			}
		}

		public virtual bool AreChildrenLoaded { get; protected set; }

		public virtual SearchList<ISearchFolder> Subfolders
		{
			get
			{
				// Nothing here sets AreChildrenLoaded, so until SetSubfolders is called each read
				// starts the search again; search errors are swallowed and the current list is
				// returned.
				if (!AreChildrenLoaded)
				{
					try
					{
						ISearch pSearch = ProviderInstance.NewSearch(this);
						pSearch.Recursive = false;
						pSearch.IncludeFolders = true;
						// At most 5000 entries are requested, and the "*.*" keywords ask for
						// everything directly in this folder, folders included.
						pSearch.MaxNumResultsToGet = 5000;
						pSearch.Keywords = "*.*";

						// synchronous
						pSearch.StartSearch(false);
					}
					catch (Exception)
					{ }
				}

				return m_subFolders;
			} // Subfolders
		}

		public void SetSubfolders(SearchList<ISearchFolder> folderList)
		{
			// Once loaded, later lists are ignored, so the first one wins; the given list object
			// is used directly, not copied.
			if (AreChildrenLoaded)
				return;

			m_subFolders = folderList;
			AreChildrenLoaded = true;
		}

		public virtual ISearchFolderManipulator Manipulator
		{
			get
			{
				return null;
			}
		}

		public virtual ISearchResultItem SearchResultItem
		{
			get
			{
				return this;
			}
		}

		public virtual ISearchFolder FindSubfolder(string pathToFind)
		{
			// Reading Subfolders here can start the provider search; paths are matched
			// case-insensitively.
			foreach (ISearchFolder subFolder in Subfolders)
			{
				if (String.Compare(subFolder.Path, pathToFind, true) == 0)
					return subFolder;
			}

			return null;
		} // FindSubfolder

		//------------------------------------------------------------
		// Overrides
		//------------------------------------------------------------
		public virtual object Icon
		{
			get
			{
				int iconIndex = ShellUtils.GetFolderIconIndex(NativeTypes.CSIDL.COMMON_DOCUMENTS);
				return ShellUtils.GetFolderIcon(iconIndex, NativeTypes.SHIL.LARGE);
			}
		} // Icon

		public override object Thumbnail
		{
			get
			{
				if( SmallImageUrl == null )
				{
					SmallImageUrl = "pack://application:,,,/Providers;component/GenericFolderThumb.png";
				}
				return base.Thumbnail;
			} // Thumbnail
		} // Thumbnail

		public override string FileName
		{
			get
			{
				return Title;
			}
		} // FileName

		public override void GetProperties(ref ItemProperties props)
		{
			props.Name = Title;
			props.Location = WebsiteUrl;
			props.Descr = Description;

			// The provider is looked up by ID in the shared registry rather than through
			// ProviderInstance, and p is used without a null check, so the provider must be
			// registered.
			IProvider p = SearchProviders.Instance.FindProviderById(ProviderID);
			props.Provider = p.Title;
			props.thumbnailUri = Thumbnail.ToString();
		} // GetProperties


		public override bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove)
		{
			return false;
		}

		protected override bool Download(string path, Func<long, long, bool> progress = null)
		{
			return false;
		} // Download

		// override ISearchFolder functions

		public virtual bool CanInvert
		{
			get
			{
				return true;
			} // CanInvert
		}

		public virtual bool CanAcceptFileDrops
		{
			get
			{
				return false;
			} // CanAcceptFileDrops
		}

		public virtual bool CanAcceptFolderDrops
		{
			get
			{
				return false;
			} // CanAcceptFolderDrops
		} // CanAcceptFolderDrops

		public virtual bool IsReadOnly
		{
			get
			{
				return true;
			} // IsReadOnly
		}

		public virtual string Path
		{
			get
			{
				// URI is the uri passed to the constructor, the same value as WebsiteUrl unless
				// either is changed later.
				return URI;
			} // Path
		} // Path


		public virtual string FullDisplayName
		{
			get
			{
				return Path;
			} // FullDisplayName
		}

	} // class WebItemFolder
}
