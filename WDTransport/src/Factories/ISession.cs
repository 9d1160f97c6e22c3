using System;
using System.Security;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// One transport root (device, share or volume), opened by a plugin's ISessionFactory for a
    /// path. It hands out its root folder and the path helper of its transport.
    /// </summary>
    public interface ISession : IDisposable
    {
        /// <summary>
        /// The folder at BasePath; Folder(path) and File(path) on it also take rooted paths.
        /// </summary>
        IFolder Folder { get; }

        /// <summary>
        /// The path the session was created for.
        /// </summary>
        string BasePath { get; }

        IPath PathHelper { get; }

        /// <summary>
        /// Set for source sessions, whose reads should come from a snapshot where the transport
        /// has one.
        /// </summary>
        bool UseSnapshot { get; set; }

        /// <summary>
        /// Free for the caller, e.g. the sign-in URL and then the code the user typed.
        /// </summary>
        object Tag { get; set; }
    }

    /// <summary>
    /// Asks the user for credentials; the two actions hand the user name and the secret back.
    /// Returns false when the user gives none.
    /// </summary>
    public delegate bool RequestCredentials<T1, T2, T3>(T1 session, T2 setUser, T3 setSecret);

    /// <summary>
    /// A session that signs in before use.
    /// </summary>
    public interface ISessionAuthentication : ISession
    {
        void Login();

        void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials);

        bool HasValidCredentials { get; }
    }

    /// <summary>
    /// A network storage device session; it signs in like any ISessionAuthentication. Its
    /// settings file holds the credentials and names the device (the device's type and URL).
    /// </summary>
    public interface ISessionMyCloud : ISessionAuthentication
    {
        System.Configuration.Configuration SessionConfiguration { get; set; }

        string DeviceTypeUrn { get; set; }

        Uri Url { get; set; }
    }

    /// <summary>
    /// Exported by a plugin with the metadata "TransportType" (a pattern of the paths it opens)
    /// and optionally "IsCloudDevice" ("True" or "False").
    /// </summary>
    public interface ISessionFactory
    {
        ISession CreateSession(string path, string configPath);
    }

    /// <summary>
    /// Exported by a plugin with the metadata "BlacklistType" (a pattern of the paths it judges).
    /// </summary>
    public interface IBlacklist
    {
        bool IsBlacklisted(string path);

        bool IsBlacklisted(string path, ItemAttributes? attributes);
    }

    public interface ISamlAuthorization
    {
        string AuthorizationCallbackUrl { get; set; }

        string AuthorizationRequestUrl { get; set; }

        string SessionReferenceKey { get; set; }
    }
}
