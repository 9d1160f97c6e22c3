/*
 * Adapts BasePath to Dropbox paths in two forms: an abstract one starting with "dropbox:" whose
 * names are split by '\', and an http or https URL split by '/'. The static constructor compiles
 * each pattern once, and the protected overrides hand those shared instances to the base class.
 * GetAbstractPath converts a URL by swapping the session's root prefix, and GetParentDirectory
 * cuts at the last separator of either kind.
 */
using System;
using System.Text.RegularExpressions;

using WDTransport.Functions;
using System.IO;
using System.ComponentModel.Composition;

namespace WDTransportDropbox.Functions
{
    public class DropboxPath : BasePath
    {
        private static Regex _isRootedExpression;
        private static Regex _isRootedExpressionAbstract;
        private static Regex _isRootedExpressionAbsolute;
        private static Regex _tokenizeExpression;
        private static Regex _replaceAbstractRootExpression;
        private static Regex _replaceAbsoluteRootExpression;
        private static Regex _rootExpression;
        private static Regex _rootExpressionAbstract;
        private static Regex _rootExpressionAbsolute;
        private static Regex _parentExpression;
        private static Regex _filenameExpression;

        static DropboxPath()
        {
            // A path is rooted when it starts with "dropbox:" and holds a later '\', as in
            // "dropbox:x\a", or is an http(s) URL with a host and a segment closed by '/'.
            _isRootedExpression = new Regex("(?i)(^dropbox:.*\\\\.*)|(^https?://.+[:\\D]?/.+/)", RegexOptions.Compiled);
            _isRootedExpressionAbstract = new Regex("(?i)^dropbox:.*\\\\.*", RegexOptions.Compiled);
            _isRootedExpressionAbsolute = new Regex("(?i)^https?://.+[:\\D]?/.+/", RegexOptions.Compiled);
            _tokenizeExpression = new Regex("(?i)(^.+?[\\\\/])|(^https?://.+[:\\D]?/.+/)|(.+?\\\\)", RegexOptions.Compiled);
            _replaceAbstractRootExpression = new Regex("(?i)(^(.*?)[\\\\/])", RegexOptions.Compiled);
            _replaceAbsoluteRootExpression = new Regex("(?i)^https?://.+?[:\\D]?/", RegexOptions.Compiled);
            _rootExpression = new Regex("(?i)(^dropbox:.+?[\\\\/]{1})|(^https?://.+?[:\\D]?/.+?/)", RegexOptions.Compiled);
            _rootExpressionAbstract = new Regex("(?i)(^dropbox:.+?[\\\\/])", RegexOptions.Compiled);
            _rootExpressionAbsolute = new Regex("(?i)(^https?://.+?[:\\D]?/.+?/)", RegexOptions.Compiled);
            // The backreference matches only a separator doubled with itself, "\\" or "//", never
            // a mixed pair.
            _parentExpression = new Regex("(?i)([\\\\/])\\1", RegexOptions.Compiled);
            // Alternatives are tried in order: a "dropbox:" path ending in a separator, like
            // "dropbox:x\", is returned whole; otherwise the last run of non-separators, "b.txt"
            // for "dropbox:x\a\b.txt"; otherwise an empty match.
            _filenameExpression = new Regex("(?i)(dropbox:.+[\\\\/])$|([^\\\\/]+)$|$", RegexOptions.Compiled);
        }

        protected override Regex IsRootedExpression
        {
            get { return _isRootedExpression; }
        }
        protected override Regex IsRootedExpressionAbstract
        {
            get { return _isRootedExpressionAbstract; }
        }
        protected override Regex IsRootedExpressionAbsolute
        {
            get { return _isRootedExpressionAbsolute; }
        }
        protected override Regex ParentExpression
        {
            get { return _parentExpression; }
        }
        protected override Regex FileNameExpression
        {
            get { return _filenameExpression; }
        }
        protected override Regex TokenizeExpression
        {
            get { return _tokenizeExpression; }
        }
        /// <summary>
        /// Taken from the host platform, so '\' on Windows and '/' elsewhere.
        /// </summary>
        protected override char DirectorySeparatorChar
        {
            get { return Path.DirectorySeparatorChar; }
        }

        protected override Regex ReplaceAbstractRootExpression
        {
            get { return _replaceAbstractRootExpression; }
        }

        protected override Regex ReplaceAbsoluteRootExpression
        {
            get { return _replaceAbsoluteRootExpression; }
        }

        protected override Regex RootExpression
        {
            get { return _rootExpression; }
        }

        protected override Regex RootExpressionAbstract
        {
            get { return _rootExpressionAbstract; }
        }

        protected override Regex RootExpressionAbsolute
        {
            get { return _rootExpressionAbsolute; }
        }

        /// <summary>
        /// The https form separates with '/' only.
        /// </summary>
        public override string GetAbsolutePath(string path)
        {
            return base.GetAbsolutePath(path).Replace('\\', '/');
        }

        /// <summary>
        /// A path under AbsoluteRootPath, the session's https root (which may hold folders), goes
        /// under AbstractRootPath with '\' between its names.
        /// </summary>
        public override string GetAbstractPath(string path)
        {
            if (!string.IsNullOrEmpty(AbsoluteRootPath) && path.StartsWith(AbsoluteRootPath, StringComparison.OrdinalIgnoreCase))
            {
                return AbstractRootPath + path.Substring(AbsoluteRootPath.Length).Replace('/', '\\');
            }
            return base.GetAbstractPath(path);
        }

        public override string GetParentDirectory(string path)
        {
            // Trimming first makes "dropbox:x\a\b\" cut to "dropbox:x\a\"; a lone root such as
            // "dropbox:x\" leaves no separator and gives null.
            path = path.TrimEnd("\\/".ToCharArray());
            int index = path.LastIndexOfAny("\\/".ToCharArray());
            if (index != -1) return path.Substring(0, index + 1);
            else return null;
        }

    }

}
