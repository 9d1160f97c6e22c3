namespace WDTransport.OAuth1
{
    using System;
    using System.Security;
    using WDTransport.Factories;

    /// <summary>
    /// The key, secret and token values are SecureString, so they are not held as plain managed
    /// strings.
    /// </summary>
    public interface IOAuthV1
    {
        /// <summary>
        ///  The full URL that will be signed
        /// </summary>
        string URL
        {
            get; set;
        }

        /// <summary>
        /// The application key
        /// </summary>
        SecureString ApplicationKey
        {
            get; set;
        }

        /// <summary>
        /// The application secret
        /// </summary>
        SecureString ApplicationSecret
        {
            get; set;
        }

        /// <summary>
        /// The OAuth token
        /// </summary>
        SecureString Token
        {
            get; set;
        }

        /// <summary>
        /// The OAuth token secret
        /// </summary>
        SecureString TokenSecret
        {
            get; set;
        }

        string GetSignedUrl(Uri url, string httpRequestMethod);

        /// <summary>
        /// Nullable&lt;bool&gt; allows three outcomes: true, false, or null.
        /// </summary>
        Nullable<bool> GetAccessToken(Uri requestUrl, Uri loginUrl, Uri accessUrl, RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials);
    }
}
