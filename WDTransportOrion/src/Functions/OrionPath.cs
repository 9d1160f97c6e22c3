/*
 * Describes device paths to the shared path base through regular expressions. An abstract root is
 * "orion:" followed by word characters and a separator. An absolute root is a leading separator or
 * an http or https scheme with its host and the next '/'. GetAbsolutePath also turns every '\'
 * into '/'.
 */
using System.Text.RegularExpressions;

using WDTransport.Functions;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// Paths on a device: abstract paths under "orion:&lt;id&gt;\" (or "/"), and absolute device
    /// paths under "/" or under the device's URL. '\' and '/' both separate; absolute paths are
    /// given with '/' only, as the device names its files.
    /// </summary>
    public class OrionPath : BasePath
    {
        private static readonly Regex _tokenizeExpression = new Regex(@"(?i)(^orion:\w+[\\/]+)|(^https?://[^/]+/)|(^[\\/])|([^\\/]+[\\/]+)", RegexOptions.Compiled);
        private static readonly Regex _replaceAbstractRootExpression = new Regex(@"(?i)^orion:\w+[\\/]+", RegexOptions.Compiled);
        private static readonly Regex _replaceAbsoluteRootExpression = new Regex(@"(?i)^(https?://[^/]+)?[\\/]+", RegexOptions.Compiled);
        private static readonly Regex _rootExpression = new Regex(@"(?i)(^orion:\w+[\\/])|(^[\\/])|(^https?://[^/]+/)", RegexOptions.Compiled);
        private static readonly Regex _rootExpressionAbstract = new Regex(@"(?i)(^orion:\w+[\\/])", RegexOptions.Compiled);
        private static readonly Regex _rootExpressionAbsolute = new Regex(@"(?i)(^[\\/])|(^https?://[^/]+/)", RegexOptions.Compiled);
        /// <summary>
        /// Only a doubled separator of the same kind matches, such as "//" or "\\".
        /// </summary>
        private static readonly Regex _parentExpression = new Regex(@"([\\/])\1", RegexOptions.Compiled);
        private static readonly Regex _filenameExpression = new Regex(@"[^\\/]*$", RegexOptions.Compiled);

        protected override Regex IsRootedExpression { get { return _rootExpression; } }
        protected override Regex IsRootedExpressionAbstract { get { return _rootExpressionAbstract; } }
        protected override Regex IsRootedExpressionAbsolute { get { return _rootExpressionAbsolute; } }
        protected override Regex ParentExpression { get { return _parentExpression; } }
        protected override Regex FileNameExpression { get { return _filenameExpression; } }
        protected override Regex TokenizeExpression { get { return _tokenizeExpression; } }
        protected override Regex ReplaceAbstractRootExpression { get { return _replaceAbstractRootExpression; } }
        protected override Regex ReplaceAbsoluteRootExpression { get { return _replaceAbsoluteRootExpression; } }
        protected override Regex RootExpression { get { return _rootExpression; } }
        protected override Regex RootExpressionAbstract { get { return _rootExpressionAbstract; } }
        protected override Regex RootExpressionAbsolute { get { return _rootExpressionAbsolute; } }
        protected override char DirectorySeparatorChar { get { return '/'; } }

        public override string GetAbsolutePath(string path)
        {
            // Any '\' left in the base result becomes '/', so a path such as "\a\b" comes back as
            // "/a/b".
            return base.GetAbsolutePath(path).Replace('\\', '/');
        }
    }
}
