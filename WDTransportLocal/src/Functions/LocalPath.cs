/*
 * Describes local paths to the shared path base through regular expressions and a '/' separator.
 * ToDiskPath rewrites every '\' as '/' before a path reaches System.IO.
 */
using System.Text.RegularExpressions;

using WDTransport.Functions;

namespace WDTransportLocal.Functions
{
    /// <summary>
    /// Absolute POSIX paths, in which '/' and '\' both separate; the root is the leading
    /// separator, and abstract and absolute paths are the same.
    /// </summary>
    public class LocalPath : BasePath
    {
        private static readonly Regex _rootExpression = new Regex(@"^[\\/]", RegexOptions.Compiled);
        /// <summary>
        /// A leading separator is the root token, and then each name with its trailing separators
        /// is one token; for example "/a\b/c.txt" gives "/", "a\" and "b/", while "c.txt" with
        /// nothing after it is not a token.
        /// </summary>
        private static readonly Regex _tokenizeExpression = new Regex(@"^[\\/]|[^\\/]+[\\/]+", RegexOptions.Compiled);
        /// <summary>
        /// The backreference needs the same character twice, so "//" in "/a//b" matches but "/\"
        /// does not.
        /// </summary>
        private static readonly Regex _parentExpression = new Regex(@"([\\/])\1", RegexOptions.Compiled);
        /// <summary>
        /// In "/a/b.txt" this matches "b.txt"; in a path ending with a separator it matches the
        /// empty string.
        /// </summary>
        private static readonly Regex _filenameExpression = new Regex(@"[^\\/]*$", RegexOptions.Compiled);

        public LocalPath()
        {
            AbstractRootPath = AbsoluteRootPath = FriendlyRootPath = "/";
        }

        /// <summary>
        /// The path as the disk takes it.
        /// </summary>
        internal static string ToDiskPath(string path)
        {
            // For example, "\a\b" becomes "/a/b".
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// All the root, rooted and replace-root expressions below share the one leading-separator
        /// regex, so one single '/' or '\' is the whole root.
        /// </summary>
        protected override Regex IsRootedExpression { get { return _rootExpression; } }
        protected override Regex IsRootedExpressionAbstract { get { return _rootExpression; } }
        protected override Regex IsRootedExpressionAbsolute { get { return _rootExpression; } }
        protected override Regex ParentExpression { get { return _parentExpression; } }
        protected override Regex FileNameExpression { get { return _filenameExpression; } }
        protected override Regex TokenizeExpression { get { return _tokenizeExpression; } }
        protected override Regex ReplaceAbstractRootExpression { get { return _rootExpression; } }
        protected override Regex ReplaceAbsoluteRootExpression { get { return _rootExpression; } }
        protected override Regex RootExpression { get { return _rootExpression; } }
        protected override Regex RootExpressionAbstract { get { return _rootExpression; } }
        protected override Regex RootExpressionAbsolute { get { return _rootExpression; } }
        protected override char DirectorySeparatorChar { get { return '/'; } }
    }
}
