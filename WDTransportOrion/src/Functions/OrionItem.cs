/*
 * Base for files and folders reached through an OrionSession, taking its path helper from the
 * session. Root is built lazily from the transport path, and Attributes derives Hidden or Normal
 * from the name. GetExists asks the client for directory or file info, chosen by a trailing
 * separator, and fills the nullable fields with times, attributes and size. Those fields are
 * separate from the Size and time properties, which are plain auto-properties.
 */
using System;
using System.IO;

using WDTransport.Functions;
using WDTransportOrion.Factories;
using WDOrionAPI;

namespace WDTransportOrion.Functions
{
	public abstract class OrionItem : BaseItem
	{
		private IFolder _rootFolder;

		protected ulong? _size = null;
		protected ItemAttributes? _attributes = null;
		protected DateTime? _creationTimeUTC = null;
		protected DateTime? _lastAccessTimeUTC = null;
		protected DateTime? _lastWriteTimeUTC = null;
		protected bool? _exists;
		protected OrionItem()
		{
		}

		public override IFolder Root
		{
			get
			{
				// Built only when the path has a root that differs from the item's own path,
				// compared case-insensitively. A root item gets null, which is not cached, so the
				// check repeats on each read; the setter ignores values.
				if(_rootFolder == null)
				{
					var rootPath = PathHelper.GetPathRoot(TransportPath);
					if(!string.IsNullOrEmpty(rootPath) && !string.Equals(rootPath,TransportPath,StringComparison.InvariantCultureIgnoreCase))
						_rootFolder = new OrionFolder(Session, rootPath);
				}
				return _rootFolder;
			}
			protected set
			{
			}
		}

		public override ulong Size
		{
			get;
			set;
		}

		public override ItemAttributes Attributes
		{
			get
			{
				// ".config" reads as Hidden and "notes.txt" as Normal; the setter discards any
				// assigned value.
				if(Name.StartsWith("."))
					return ItemAttributes.Hidden;
				else
					return ItemAttributes.Normal;
			}
			set
			{
			}
		}

		public override DateTime CreationTimeUTC
		{
			get;
			set;
		}

		public override DateTime LastAccessTimeUTC
		{
			get;
			set;
		}

		public override DateTime LastWriteTimeUTC
		{
			get;
			set;
		}

		public override WDTransport.Functions.IPath PathHelper
		{
			get {
				return Session.PathHelper;
			}
		}

		public override String ToString()
		{
			return TransportPath;
		}

		internal bool GetExists(Orion orion, String rootedPath, IPath pathHelper, TextWriter metrics)
		{
			bool exists = false;
			var containsTrailingSlash = pathHelper.EndsWithDirectorySeparatorChar(rootedPath);
			// A path ending in a separator is looked up as a directory, and any other path as a
			// file.
			if(containsTrailingSlash)
			{
				var dirInfo = orion.GetDirInfo(rootedPath, metrics);
				if(dirInfo != null)
				{
					var modified = new PosixDateTime(dirInfo.Modified);
					// All three times come from the single Modified value.
					_creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = modified;
					_attributes = ItemAttributes.Normal;
					// Directories always get a size of 0.
					_size = 0;
					// A deleted entry still fills the fields but returns false. A null info leaves
					// the fields untouched and also returns false.
					exists = !dirInfo.IsDeleted;
				}
			}
			else
			{
				var fileInfo = orion.GetFileInfo(rootedPath, metrics);
				if(fileInfo != null)
				{
					var modified = new PosixDateTime(fileInfo.Modified);
					_creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = modified;
					_attributes = ItemAttributes.Normal;
					_size = fileInfo.Size;
					exists = !fileInfo.IsDeleted;
				}
			}
			return exists;
		}
	}
}
