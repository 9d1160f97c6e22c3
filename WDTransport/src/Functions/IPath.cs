namespace WDTransport.Functions
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// InheritedExport makes every class implementing this interface a MEF export under the IPath
    /// contract, with no Export attribute of its own. Importers should ask for IPath, not the
    /// concrete type. A second implementation in the catalog means a single-valued import of IPath
    /// fails.
    /// </summary>
    [InheritedExport(typeof(IPath))]
    public interface IPath
    {
        /// <summary>
        /// This root and AbsoluteRootPath are settable, so the results of path conversions depend
        /// on the values in place when they run. Set them before converting paths.
        /// </summary>
        string AbstractRootPath {get;set;}

        /// <summary>
        /// Settable like AbstractRootPath, so callers can change it between calls.
        /// </summary>
        string AbsoluteRootPath {get;set;}

        /// <summary>
        /// Settable, so the friendly root can differ from both of the other roots.
        /// </summary>
        string FriendlyRootPath {get;set;}

        /// <summary>
        /// Get-only, unlike the three root paths, so callers cannot set this expression directly.
        /// </summary>
        string AbstractRootExpression {get;}

        // Tokenize provides two interesting capabilities:
        //
        // * It is possible to iterate across all tokens represented by a fully-qualified path, 
        //   including absolute paths, absolute and abstract path roots, and all directories in the
        //   path. This iterator is only supported against paths that are rooted. For example,
        //   there is no need to worry about encountering an absolute root (e.g. C:\) in the middle
        //   of a string representing an abstract path.
        //
        // * This interator hides the gory details of parsing an absolute path with support for
        //   DOS-style and Windows network paths. There is no need for the caller to understand
        //   Uri.
        //
        // Iterators are definitely the primary use of the Tokenize function, but the function 
        // signature really calls out that it is merely a function that "returns" a set of tokens,
        // so it is entirely possible that the algorithm fully reads an absolute path into memory
        // and returns a fully realized set of strings.
        IEnumerable<string> Tokenize(string path);

        /// <summary>
        /// Tokenize the path minus the leading or trailing directory separator character if one
        /// exists.
        /// </summary>
        IEnumerable<string> TokenizeNoSlash(string path);

        /// <summary>
        /// Check if path ends with directory separator character.
        /// </summary>
        bool EndsWithDirectorySeparatorChar(string path);

        // Determines if a string is a representative abstract path
        bool IsAbstractPath(string path);

        // Determines if a string is a representative absolute path
        bool IsAbsolutePath(string path);

        // Converts an absolute path to an abstract path
        string GetAbstractPath(string path);

        // Converts an abstract path to an absolute path
        string GetAbsolutePath(string path);

        // Get the root of the path independent of whether it is an abstract path or an 
        // absolute path. On a DOS-style absolute path, the absolute root will be "C:\." On 
        // an abstract path, the abstract root will be "[gd:cb:6e530512-616d-4bdd-aae5-49b5eec99ff0].
        string GetPathRoot(string path);

        // Get an abstract path that contains only the top-level folder (e.g. the abstract root minus
        // the child spacs).
        string GetAbstractPathRoot(string path);

        /// <summary>
        /// Get the root of the path as an absolute root.
        /// </summary>
        string GetAbsolutePathRoot(string path);

        // Convert an absolute or abstract path to the path best suited for display in 
        // the UI.
        string GetFriendlyPath(string path);

        // Get the parent directory path
        string GetParentDirectory(string path);

        // Get the name of the last token in the path, trimming the directory separator 
        // character on the right, if it exists.
        string GetFileName(string path);

        // A shorcut to easily compute the name of the file independent of its extension.
        string GetFileNameWithoutExtension(string path);

        // Get the file extension from the path.
        string GetFileExtension(string path);

        // Determines if the final token in the path contains a file extension.
        bool HasExtension(string path);

        // Determines if the path is rooted at either the root directory or an abstract
        // root such as "[D8667A8724BA4B64B5252C629F3924DE]\".
        bool IsRooted(string path);

        // Combine path1 and path2 with the appropriate separatorChar, if necessary.
        string Combine(string path1, string path2, char separatorChar = '\\');
    }
}
