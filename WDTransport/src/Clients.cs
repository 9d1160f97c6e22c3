namespace WDTransport.Clients
{
    /// <summary>
    /// Holds the namespace of the transports' service clients, which the Dropbox sign-in imports.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
