/*
 * Acts as a folder node that holds no data of its own. Children are attached through AddChild,
 * which keeps a provider list and a folder list side by side, and Subfolders returns that folder
 * list unchanged. Path and the initial FullDisplayName both come from Title. The folder reports
 * itself read-only, non-invertible, closed to drops, always loaded and without a manipulator or
 * result item. The constructor only stores optional filters and base references for other code to
 * read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Cyrofen.Utilities;
using PeldavelInterop;

namespace Providers
{
	public class VirtualFolder : ISearchFolder
	{
		/// <summary>
		/// Index-aligned with m_subFolders as long as both lists are changed only through AddChild:
		/// entry i is the provider for child folder i.
		/// </summary>
		protected List<IProvider> m_subFolderProviders = new List<IProvider>();
		protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

		public VirtualFolder(string title = null, IProvider baseProvider = null, ISearchFolder baseFolder = null,
				UserAction? userActionFilter = null, string searchFilter = null)
		{
			Title = title;
			BaseFolder = baseFolder;
			BaseProvider = baseProvider;
			UserActionFilter = userActionFilter;
			SearchFilter = searchFilter;

			// Copied once here, so setting Title later leaves FullDisplayName at the old value
			// unless it is set as well.
			FullDisplayName = Title;

		} // VirtualFolder

		public virtual string Title { get; set; }

		/// <summary>
		/// Follows Title, so it changes when Title does and is null when no title was given.
		/// </summary>
		public virtual string Path
		{
			get
			{
				return Title;
			}
		} // Path

		public virtual string FullDisplayName { get; set; }

		public virtual bool CanInvert
		{
			get
			{
				return false;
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

		public virtual bool LoadChildrenOnDemand { get; set; }

		public virtual bool AreChildrenLoaded
		{
			get
			{
				return true;
			} // AreChildrenLoaded
		} // AreChildrenLoaded

		/// <summary>
		/// Returns null here even for a child added through AddChild; any lookup over the children
		/// is left to overrides.
		/// </summary>
		public virtual ISearchFolder FindSubfolder(string path)
		{
			return null;
		} // FindSubfolder

		public ISearchFolderManipulator Manipulator
		{
			get
			{
				return null;
			}
		}

		public ISearchResultItem SearchResultItem
		{
			get
			{
				return null;
			}
		}

		public virtual string CreateSubFolder(string name)
		{
			return null;
		} // CreateSubFolder

		public virtual bool CopyFile(ISearchResultItem item, Func<long, long, bool> progressCallback = null)
		{
			return false;
		} // CopyFile

		public IProvider BaseProvider { get; set; }

		public ISearchFolder BaseFolder { get; set; }

		public List<ISearchFolder> MultipleSearchFolders { get; set; }

		public UserAction? UserActionFilter { get; set; }

		public string SearchFilter { get; set; }

		public void AddChild(IProvider childProvider, ISearchFolder childFolder)
		{
			m_subFolderProviders.Add(childProvider);
			m_subFolders.Add(childFolder);
		} // AddChild


		/// <summary>
		/// Override to provide a different icon for the virtual folder.
		/// </summary>
		public virtual object Icon
		{
			get
			{
				int iconIndex = ShellUtils.GetFolderIconIndex(NativeTypes.CSIDL.COMMON_DOCUMENTS);
				return ShellUtils.GetFolderIcon(iconIndex, NativeTypes.SHIL.LARGE);
			}
		} // Icon

		public virtual bool HasChildren
		{
			get
			{
				// True once AddChild has run, since this reads the same list AddChild fills.
				return Subfolders.Count > 0;
			}
		} // HasChildren

		public virtual SearchList<ISearchFolder> Subfolders
		{
			get
			{
				return m_subFolders;
			} // Subfolders
		}

		public List<IProvider> SubfolderProviders
		{
			get
			{
				return m_subFolderProviders;
			}
		}
	} // class VirtualFolder

} // namespace Providers
