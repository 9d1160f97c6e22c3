using System.Collections.Generic;

using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    /// <summary>
    /// This class contains a directory listing for a given path. Directories and files are separated.
    /// </summary>
    public class DirListing
    {
        /// <summary>
        /// New instance.
        /// </summary>
        internal DirListing() 
        {
            // Both lists start empty, so callers can enumerate them without a null check.
            Directories = new List<DirComponent>();
            Files = new List<FileComponent>();
        }
        /// <summary>
        /// Add a sub-dir.
        /// </summary>
        /// <param name="entry"></param>
        internal void Add(DirComponent entry)
        {
            Directories.Add(entry);
        }

        internal void Add(DirComponentEntry entry)
        {
            // The entry's own is_dir flag decides which list it goes into.
            if (entry.IsDir)
                Directories.Add(new DirComponent(entry));
            else
                Files.Add(new FileComponent(entry));
        }
        /// <summary>
        /// Add a file.
        /// </summary>
        /// <param name="entry">file entry to add</param>
        internal void Add(FileComponent entry)
        {
            Files.Add(entry);
        }

        /// <summary>
        /// This entry type is always treated as a file, whatever its is_dir text says.
        /// </summary>
        internal void Add(FileComponentEntry entry)
        {
            Files.Add(new FileComponent(entry));
        }

        /// <summary>
        /// The sub-directories.
        /// </summary>
        public List<DirComponent> Directories
        {
            get; protected set;
        }
        /// <summary>
        /// The files.
        /// </summary>
        public List<FileComponent> Files
        {
            get; protected set;
        }
    }
}
