/*
 * Gathers a metadatabase result into one directory list and one file list. The Add overloads that
 * take serialized items wrap them in concrete records first, while the others store ready-made
 * records. GeneratedTime and LastPurgeTime are plain settable values left for the caller to fill.
 */
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    /// <summary>
    /// This class contains metadatabase information retrieved from the device for a given user.
    /// </summary>
    ///
    public class MetaDBInfo
    {
        /// <summary>
        /// New Instance with details on both directories and files
        /// </summary>
        internal MetaDBInfo()
        {
            // Both lists start empty, so Add never meets null and an empty result shows zero items
            // rather than null.
            Directories = new System.Collections.Generic.List<MetaDirectoryInfo>();
            Files = new System.Collections.Generic.List<MetaFileInfo>();
        }

        /// <summary>
        /// No duplicate check is made; adding the same item twice stores two records.
        /// </summary>
        internal void Add(MetaDbInfoDir info)
        {
            var md = new MetaDirectoryInfo(info);
            Directories.Add(md);
        }

        internal void Add(MetaDirectoryInfo info)
        {
            Directories.Add(info);
        }

        internal void Add(MetaDbInfoFile info)
        {
            var md = new MetaFileInfo(info);
            Files.Add(md);
        }

        internal void Add(MetaFileInfo info)
        {
            Files.Add(info);
        }
        
        public System.Collections.Generic.List<MetaDirectoryInfo> Directories
        {
            get; protected set;
        }

        public System.Collections.Generic.List<MetaFileInfo> Files
        {
            get; protected set;
        }

        public uint GeneratedTime
        {
            get; set;
        }

        public uint LastPurgeTime
        {
            get; set;
        }

    }
}
