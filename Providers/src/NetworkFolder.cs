using System;
using System.Linq;
using System.IO;
using Cyrofen.Utilities;
using System.Windows;
using System.Runtime.InteropServices;

namespace Providers
{
	/// <summary>
	/// This folder implementation represents the Network folder. It
	/// provides access to networked computers. Clients are make full use
	/// of the shell API to enumerate the network resources.
	/// </summary>
	public class NetworkFolder : FileSystemFolder
	{
		// member data
		string m_Title = "";

		/// <summary>
		/// For the "virtual" root NetworkFolder that contains the \\*
		/// subfolder
		/// </summary>
		public NetworkFolder() : base("CONNECT_VIRTUAL_PATH_NETWORK")
		{
			// A null ShellFolder marks the root; Subfolders and FindSubfolder fetch the shell's
			// network folder lazily when it is needed.
			ShellFolder = null;
			Title = ShellUtils.GetFolderName(NativeTypes.CSIDL.NETWORK);
		} // NetworkFolder


		/// <summary>
		/// For sub network folders
		/// </summary>
		/// <param name="shellFolder">interface to the ShellFolder containing this subfolder. </param>
		/// <param name="title">Name of the subfolder.</param>
		/// <param name="path">Path to this subfolder.</param>
		public NetworkFolder(IShellFolder shellFolder, string title, string path)
			: base(path)
		{
			ShellFolder = shellFolder;
			Title = title;
		} // NetworkFolder

		/// <summary>
		/// The finalizer releases the COM shell folder this instance holds, including one received
		/// from the parent's enumeration.
		/// </summary>
		~NetworkFolder()
		{
			if (ShellFolder != null)
				Marshal.ReleaseComObject(ShellFolder);
		} // ~NetworkFolder

		public override string Title
		{
			get
			{
				return m_Title;
			}
			set
			{
				m_Title = value;
			}
		} // Title

		public override string FullDisplayName
		{
			get
			{
				return Title;
			} // FullDisplayName
		}

		public override bool IsListenForFolderChangesSupported
		{
			get
			{
				// The virtual root and a bare server path hold no files of their own, so watching,
				// drops and the read-only flag all depend on not being at either level.
				return !IsRootNetworkFolder && !IsRootUNCPath;
			} // IsListenForFolderChangesSupported
		}

		public override bool CanAcceptFileDrops
		{
			get
			{
				return !IsRootNetworkFolder && !IsRootUNCPath;
			} // CanAcceptFileDrops
		} // CanAcceptFileDrops

		public override bool CanAcceptFolderDrops
		{
			get
			{
				return !IsRootNetworkFolder && !IsRootUNCPath;
			} // CanAcceptFolderDrops
		}

		public override bool IsReadOnly
		{
			get
			{
				return IsRootNetworkFolder || IsRootUNCPath;
			} // IsReadOnly
		} // IsReadOnly

		IShellFolder ShellFolder { get; set; }

		public override bool HasChildren
		{
			get
			{
				return true;
			} // HasChildren
		} // HasChildren

		public override bool LoadChildrenOnDemand
		{
			get
			{
				return false;
			} // LoadChildrenOnDemand
		}

		public override bool IsUNC
		{
			get
			{
				return true;
			} // IsUNC
		}

		public bool IsRootNetworkFolder
		{
			get
			{
				// This compares against the same virtual path the parameterless constructor passes
				// to the base class.
				return Path == "CONNECT_VIRTUAL_PATH_NETWORK";
			} // IsRootNetworkFolder
		}

		public override SearchList<ISearchFolder> Subfolders
		{
			get
			{
				if (!AreChildrenLoaded)
				{
					IntPtr pidl = IntPtr.Zero;
					IEnumIDList pEnumIDList = null;
					try
					{
						if (ShellFolder == null)
						{
							ShellFolder = ShellUtils.GetShellFolder(NativeTypes.CSIDL.NETWORK);
						}

						// Only folder entries are enumerated; if no enumerator is returned, the
						// empty list goes back without being marked loaded, so the next access
						// tries again.
						pEnumIDList = ShellUtils.GetEnumerator(ShellFolder, NativeTypes.SHCONTF.FOLDERS);
						if (pEnumIDList == null)
							return m_subFolders;

						int fetched;
						// Next returns 0 while it yields an item; each pidl it hands back must be
						// freed by the caller.
						while (pEnumIDList.Next(1, out pidl, out fetched) == 0)
						{
							string shortTitle = ShellUtils.GetDisplayName(ShellFolder, pidl,
								NativeTypes.SHGDN.INFOLDER);
							string path = ShellUtils.GetDisplayName(ShellFolder, pidl,
								NativeTypes.SHGDN.FORPARSING);

							// Entries whose parsing path contains this class identifier are
							// skipped; their pidls are freed after the check like every other.
							if (!path.Contains("{2227A280-3AEA-1069-A2DE-08002B30309D}"))
							{
								// skip printers
								bool bSkip = false;
								// The duplicate check ignores case, so the same server reported
								// twice under different capitalisation yields a single child.
								foreach (FileSystemFolder f in m_subFolders)
								{
									if (String.Compare(f.Path, path, true) == 0)
									{
										// Eliminate duplicates
										bSkip = true;
										break;
									}
								}
								if (!bSkip)
								{
									FileSystemFolder folder = null;
									// A path with no further backslash after the leading "\\"
									// names a server, such as "\\host", and becomes another
									// NetworkFolder; a path such as "\\host\share" becomes a plain
									// file-system folder.
									if (path.IndexOf('\\', 2) == -1)
									{
										// This is a UNC path
										IShellFolder pChildFolder = ShellUtils.GetShellFolder(ShellFolder, pidl);
										folder = new NetworkFolder(pChildFolder, shortTitle, path);
									}
									else
									{
										folder = new FileSystemFolder(path);
									}

									m_subFolders.Add(folder);
								}
							}

							// After each item the pidl is freed and the loop goes on to the
							// next; the finally block frees whatever pidl is still
							// outstanding.
							Marshal.FreeCoTaskMem(pidl);
						}
					}
					catch (Exception e)
					{
						// A failed enumeration is not marked loaded, so the next access tries
						// again; the children found so far stay and are not added twice.
						Logger.Log("NetworkFolder - Subfolders - " + e.Message);
						return m_subFolders;
					}
					finally
					{
						if (pidl != IntPtr.Zero)
							Marshal.FreeCoTaskMem(pidl);

						if (pEnumIDList != null)
							Marshal.ReleaseComObject(pEnumIDList);
					}

					// The children are sorted by title once, after enumeration has finished.
					m_subFolders.Sort(new SortFoldersByTitle());

					AreChildrenLoaded = true;
				}

				return m_subFolders;
			}
		}

		public override object Icon
		{
			get
			{
				int iconIndex = ShellUtils.GetFolderIconIndex( IsRootNetworkFolder ? NativeTypes.CSIDL.NETWORK : NativeTypes.CSIDL.DRIVES);
				return ShellUtils.GetFolderIcon(iconIndex, NativeTypes.SHIL.LARGE);
			}
		} // Icon

		/// <summary>
		/// Returns the subfolder specified by the path part.
		/// </summary>
		/// <param name="pathPartToFind">the path part to look for.</param>
		/// <returns>null if the path part is not found, else a valid subfolder.</returns>
		public override ISearchFolder FindSubfolder(string pathPartToFind)
		{
			if (IsRootNetworkFolder)
			{
				// Children of the root have parsing paths that begin with "\\", so a bare server
				// name is prefixed, for example "host" becomes "\\host".
				pathPartToFind = @"\\" + pathPartToFind;
			}

			ISearchFolder pSubfolder = null;
			// in case the children have already been loaded, avoid the functionality of
			// branching out onto the shel folder
			if (AreChildrenLoaded)
			{
				pSubfolder = base.FindSubfolder(pathPartToFind);
				if (pSubfolder != null)
					return pSubfolder;
			}

			IntPtr pidl = IntPtr.Zero;
			string title = "";
			string path = "";
			bool isGlobalStaticInstance = false;
			try
			{
				// A shell folder fetched only for this lookup is released in the finally block, so
				// the root stays without a held COM object.
				if (ShellFolder == null)
				{
					ShellFolder = ShellUtils.GetShellFolder(NativeTypes.CSIDL.NETWORK);
					isGlobalStaticInstance = true;
				}

				if (ShellFolder != null)
				{
					// cch is passed by reference; ParseDisplayName reports how many characters it
					// consumed.
					uint cch = (uint)pathPartToFind.Length;
					NativeTypes.SFGAO flag = 0;
					ShellFolder.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, pathPartToFind, ref cch, out pidl, ref flag);

					if (pidl != IntPtr.Zero)
					{
						if (IsRootNetworkFolder)
						{
							IShellFolder pChildFolder = ShellUtils.GetShellFolder(ShellFolder, pidl);
							title = ShellUtils.GetDisplayName(ShellFolder, pidl, NativeTypes.SHGDN.INFOLDER);
							path = ShellUtils.GetDisplayName(ShellFolder, pidl, NativeTypes.SHGDN.FORPARSING);
							pSubfolder = new NetworkFolder(pChildFolder, title, path);
						}
						else
						{
							// this is a relative path below this folder
							pSubfolder = new FileSystemFolder(System.IO.Path.Combine(Path, pathPartToFind));
						}
					}
				}
			}
			catch (Exception)
			{ }
			finally
			{
				if (pidl != IntPtr.Zero)
				{
					Marshal.FreeCoTaskMem(pidl);
				}

				if (isGlobalStaticInstance)
				{
					if (ShellFolder != null)
					{
						Marshal.ReleaseComObject(ShellFolder);
						ShellFolder = null;
					}
				}
			}

			if (pSubfolder != null)
			{
				// A found folder is appended to the child list without a duplicate check.
				m_subFolders.Add(pSubfolder);
			}

			return pSubfolder;
		} // FindSubfolder

	} // class NetworkFolder
} // namespace Providers
