/*
 * Presents the computer's logical drives as a read-only folder whose children are one
 * FileSystemFolder per drive root string. The display name and large icon both come from the
 * shell's drives folder. The children list is filled on the first Subfolders read and then reused.
 */
using System;
using System.IO;
using Cyrofen.Utilities;
using System.Windows;

namespace Providers
{
	/// <summary>
	/// Represents the MyComputer folder providing access to the drives colllection.
	/// </summary>
	public class MyComputerFolder : FileSystemFolder
	{
		/// <summary>
		/// The fixed virtual path is handed to the base class in place of a real directory.
		/// </summary>
		public MyComputerFolder() : base("CONNECT_VIRTUAL_PATH_MYCOMPUTER")
		{
		}

		public override string Title
		{
			get
			{
				return ShellUtils.GetFolderName(NativeTypes.CSIDL.DRIVES);
			}
		} // Title

		public override string FullDisplayName
		{
			get
			{
				return Title;
			}
		} // FullDisplayName

		public override bool HasChildren
		{
			get
			{
				return true;
			}
		} // HasChildren

		public override bool IsListenForFolderChangesSupported
		{
			get
			{
				return false;
			}
		} // IsListenForFolderChangesSupported

		public override bool CanAcceptFileDrops
		{
			get
			{
				return false;
			}
		}

		public override bool CanAcceptFolderDrops
		{
			get
			{
				return false;
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return true;
			}
		} // IsReadOnly

		public override SearchList<ISearchFolder> Subfolders
		{
			get
			{
				if (!AreChildrenLoaded)
				{
					try
					{
						// Drive roots arrive as strings such as "C:\" and are wrapped as ordinary
						// file-system folders.
						string[] drives = Directory.GetLogicalDrives();
						foreach (string drive in drives)
						{
							m_subFolders.Add(new FileSystemFolder(drive));
						}
					}
					catch (Exception)
					{ }

					// Set even when GetLogicalDrives throws, so a failed listing leaves the list
					// as it is and is not retried on later reads.
					AreChildrenLoaded = true;
				}

				return m_subFolders;
			}
		}

		public override object Icon
		{
			get
			{
				int iconIndex = ShellUtils.GetFolderIconIndex(NativeTypes.CSIDL.DRIVES);
				return ShellUtils.GetFolderIcon(iconIndex, NativeTypes.SHIL.LARGE);
			}
		} // Icon

	} // class MyComputerFolder
} // namespace Providers
