using System.Collections;
using System.Text.RegularExpressions;

namespace WDTransport.Functions
{
    /// <summary>
    /// Base of a transport's folder listing: MoveNext makes Item the next entry that MatchFilter
    /// accepts, built by CreateFolderItem or CreateFileItem.
    /// </summary>
    public abstract class BaseItems : IItems<IItem>
    {
        protected BaseItems()
        {
        }

        public IFolder Folder { get; protected set; }

        public FilterBy FilterBy { get; protected set; }

        /// <summary>
        /// The search wildcard as a case-insensitive pattern of the whole name.
        /// </summary>
        public Regex Pattern { get; protected set; }

        public IItem Item { get; protected set; }

        public IItem Current
        {
            get { return Item; }
        }

        object IEnumerator.Current
        {
            get { return Item; }
        }

        /// <summary>
        /// '*' stands for any run of characters and '?' for one; everything else is literal.
        /// </summary>
        protected void Init(IFolder folder, FilterBy filterBy, string searchPattern)
        {
            Folder = folder;
            FilterBy = filterBy;
            var pattern = Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            Pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        protected virtual bool MatchFilter(string name, bool isFolder, ulong bytes)
        {
            var kind = isFolder ? FilterBy.Directories : FilterBy.Files;
            return (FilterBy & kind) == kind && Pattern.IsMatch(name);
        }

        public abstract bool MoveNext();

        public abstract void Reset();

        protected abstract IItem CreateFolderItem(string name);

        protected abstract IItem CreateFileItem(string name, ulong size);

        protected abstract void Dispose(bool isDisposing);

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
