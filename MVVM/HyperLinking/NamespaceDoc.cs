namespace MVVM.HyperLinking
{
    /// <summary>
    /// Holds the namespace of the view models' hyperlink helpers, which the Dropbox sign-in imports.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
