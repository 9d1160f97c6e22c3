using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WDTransport.Functions
{
    /// <summary>
    /// IPath from the patterns of one transport: a path is abstract (the session's own form, under
    /// AbstractRootPath) or absolute (the transport's form, under AbsoluteRootPath), and the
    /// conversions swap one root for the other. '\' and '/' both end a folder, as does the
    /// transport's DirectorySeparatorChar.
    /// </summary>
    public abstract class BasePath : IPath
    {
        protected abstract Regex IsRootedExpression { get; }
        protected abstract Regex IsRootedExpressionAbstract { get; }
        protected abstract Regex IsRootedExpressionAbsolute { get; }
        protected abstract Regex ParentExpression { get; }
        protected abstract Regex FileNameExpression { get; }
        /// <summary>
        /// Matched repeatedly from the start; each match is a token, and the rest is the last.
        /// </summary>
        protected abstract Regex TokenizeExpression { get; }
        protected abstract Regex ReplaceAbstractRootExpression { get; }
        protected abstract Regex ReplaceAbsoluteRootExpression { get; }
        protected abstract Regex RootExpression { get; }
        protected abstract Regex RootExpressionAbstract { get; }
        protected abstract Regex RootExpressionAbsolute { get; }
        protected abstract char DirectorySeparatorChar { get; }

        protected char[] Separators
        {
            get { return new[] { DirectorySeparatorChar, '\\', '/' }; }
        }

        public string AbstractRootPath { get; set; }

        public string AbsoluteRootPath { get; set; }

        public string FriendlyRootPath { get; set; }

        public virtual string AbstractRootExpression
        {
            get { return RootExpressionAbstract.ToString(); }
        }

        public virtual IEnumerable<string> Tokenize(string path)
        {
            var tokens = new List<string>();
            int end = 0;
            for (var match = TokenizeExpression.Match(path); match.Success && match.Length > 0; match = match.NextMatch())
            {
                tokens.Add(match.Value);
                end = match.Index + match.Length;
            }
            if (end < path.Length)
            {
                tokens.Add(path.Substring(end));
            }
            return tokens;
        }

        public virtual IEnumerable<string> TokenizeNoSlash(string path)
        {
            return Tokenize(path).Select(x => x.Trim(Separators));
        }

        public virtual bool EndsWithDirectorySeparatorChar(string path)
        {
            return path.Length > 0 && Separators.Contains(path[path.Length - 1]);
        }

        public virtual bool IsAbstractPath(string path)
        {
            return IsRootedExpressionAbstract.IsMatch(path);
        }

        public virtual bool IsAbsolutePath(string path)
        {
            return IsRootedExpressionAbsolute.IsMatch(path);
        }

        public virtual bool IsRooted(string path)
        {
            return IsRootedExpression.IsMatch(path);
        }

        public virtual string GetAbstractPath(string path)
        {
            return IsAbsolutePath(path) ? ReplaceAbsoluteRootExpression.Replace(path, m => AbstractRootPath, 1) : path;
        }

        public virtual string GetAbsolutePath(string path)
        {
            return IsAbstractPath(path) ? ReplaceAbstractRootExpression.Replace(path, m => AbsoluteRootPath, 1) : path;
        }

        public virtual string GetPathRoot(string path)
        {
            return RootExpression.Match(path).Value;
        }

        public virtual string GetAbstractPathRoot(string path)
        {
            return RootExpressionAbstract.Match(path).Value;
        }

        public virtual string GetAbsolutePathRoot(string path)
        {
            return RootExpressionAbsolute.Match(path).Value;
        }

        /// <summary>
        /// Puts FriendlyRootPath, when set, in place of the path's root.
        /// </summary>
        public virtual string GetFriendlyPath(string path)
        {
            var root = GetPathRoot(path);
            if (string.IsNullOrEmpty(FriendlyRootPath) || string.IsNullOrEmpty(root))
            {
                return path;
            }
            return FriendlyRootPath + path.Substring(root.Length);
        }

        /// <summary>
        /// The path up to and with its last separator, after trailing separators are dropped;
        /// null for a root.
        /// </summary>
        public virtual string GetParentDirectory(string path)
        {
            path = path.TrimEnd(Separators);
            int index = path.LastIndexOfAny(Separators);
            return index < 0 ? null : path.Substring(0, index + 1);
        }

        public virtual string GetFileName(string path)
        {
            return FileNameExpression.Match(path).Value;
        }

        public virtual string GetFileNameWithoutExtension(string path)
        {
            var name = GetFileName(path);
            return name.Substring(0, name.Length - GetFileExtension(name).Length);
        }

        /// <summary>
        /// The extension with its dot, or "" when the name has none.
        /// </summary>
        public virtual string GetFileExtension(string path)
        {
            var name = GetFileName(path);
            int index = name.LastIndexOf('.');
            return index < 0 ? string.Empty : name.Substring(index);
        }

        public virtual bool HasExtension(string path)
        {
            return GetFileExtension(path).Length > 0;
        }

        /// <summary>
        /// A rooted path2 is returned as it is; otherwise it is appended to path1 after a
        /// separator.
        /// </summary>
        public virtual string Combine(string path1, string path2, char separatorChar = '\\')
        {
            if (string.IsNullOrEmpty(path2))
            {
                return path1;
            }
            if (string.IsNullOrEmpty(path1) || IsRooted(path2))
            {
                return path2;
            }
            return EndsWithDirectorySeparatorChar(path1) ? path1 + path2 : path1 + separatorChar + path2;
        }
    }
}
