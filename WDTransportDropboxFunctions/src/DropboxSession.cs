using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using WDTransport.OAuth1;
using WDTransportDropbox.Functions;

namespace WDTransportDropbox.Factories
{
    /// <summary>
    /// A Dropbox account through the OAuth 1 generation of Dropbox's REST API. What follows the
    /// root of a "dropbox:&lt;name&gt;\" path is the path in the account; the https form of a path
    /// (an item's FullName) is its metadata address. The addresses and the application's key and
    /// secret are the program's appSettings DropboxApiUrl, DropboxContentUrl, DropboxWebUrl (the
    /// sign-in page's host), DropboxAppKey and DropboxAppSecret. The access token is kept,
    /// encrypted, in the session's config file.
    /// </summary>
    public class DropboxSession : ISessionAuthentication, IOAuthV1
    {
        private System.Configuration.Configuration _sessionConfiguration;
        private TransportHttpHelper _http;
        protected IFolder BaseFolder;

        public DropboxSession(string path)
        {
            ApiUrl = new Uri(Setting("DropboxApiUrl", "https://api.dropbox.com/"));
            ContentUrl = new Uri(Setting("DropboxContentUrl", "https://api-content.dropbox.com/"));
            WebUrl = new Uri(Setting("DropboxWebUrl", "https://www.dropbox.com/"));
            // No key or secret is built in: without the settings every request fails.
            string key = Setting("DropboxAppKey", null), secret = Setting("DropboxAppSecret", null);
            ApplicationKey = key == null ? null : key.ConvertToSecureString();
            ApplicationSecret = secret == null ? null : secret.ConvertToSecureString();

            PathHelper = new DropboxPath();
            PathHelper.AbstractRootPath = PathHelper.GetAbstractPathRoot(path);
            PathHelper.AbsoluteRootPath = new Uri(ApiUrl, "1/metadata/dropbox/").AbsoluteUri;
            BasePath = path;
        }

        private static string Setting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return value == null ? defaultValue : value;
        }

        internal Uri ApiUrl { get; private set; }

        internal Uri ContentUrl { get; private set; }

        internal Uri WebUrl { get; private set; }

        public string BasePath { get; private set; }

        public IPath PathHelper { get; private set; }

        public bool UseSnapshot { get; set; }

        /// <summary>
        /// During Authorize, the sign-in page's Uri; the credentials handler puts the code the
        /// page showed in its place.
        /// </summary>
        public object Tag { get; set; }

        public IFolder Folder
        {
            get
            {
                if (BaseFolder == null)
                {
                    BaseFolder = new DropboxFolder(this, string.Empty);
                }
                return BaseFolder;
            }
        }

        /// <summary>
        /// The session reads its stored token from the file it is given.
        /// </summary>
        public System.Configuration.Configuration SessionConfiguration
        {
            get
            {
                return _sessionConfiguration;
            }
            set
            {
                _sessionConfiguration = value;
                ReadToken();
            }
        }

        internal TransportHttpHelper Http
        {
            get
            {
                if (_http == null)
                {
                    _http = new TransportHttpHelper(SessionConfiguration == null ? null : SessionConfiguration.AppSettings.Settings, null);
                }
                return _http;
            }
        }

        /// <summary>
        /// The account's quota, and what its files use.
        /// </summary>
        public IStorageInfo StorageInfo
        {
            get
            {
                var quota = GetAccountInfo(null).QuotaInfo;
                return new DropboxStorageInfo
                {
                    TotalCapacity = quota.Quota,
                    FreeCapacity = quota.Quota - quota.Normal - quota.Shared,
                    FolderName = BasePath,
                };
            }
        }

        #region Authentication

        /// <summary>
        /// True when the session holds a token that the server accepts.
        /// </summary>
        public bool HasValidCredentials
        {
            get
            {
                return Token != null && GetAccountInfo(new[] { HttpStatusCode.Unauthorized }) != null;
            }
        }

        /// <summary>
        /// Reads the stored token back; UnauthorizedAccessException when there is none or the
        /// server refuses it.
        /// </summary>
        public void Login()
        {
            ReadToken();
            if (!HasValidCredentials)
            {
                throw new UnauthorizedAccessException();
            }
        }

        /// <summary>
        /// Signs the application in to the account (see GetAccessToken) and stores the access
        /// token, encrypted, in the session's config file. UnauthorizedAccessException when the
        /// handler gives no code.
        /// </summary>
        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            if (GetAccessToken(new Uri(ApiUrl, "1/oauth/request_token"), new Uri(WebUrl, "1/oauth/authorize"), new Uri(ApiUrl, "1/oauth/access_token"), requestCredentials) != true)
            {
                throw new UnauthorizedAccessException();
            }
            if (SessionConfiguration != null)
            {
                var settings = SessionConfiguration.AppSettings.Settings;
                settings.Remove("Token");
                settings.Add("Token", Token.ConvertToEncryptedString());
                settings.Remove("TokenSecret");
                settings.Add("TokenSecret", TokenSecret.ConvertToEncryptedString());
                SessionConfiguration.Save();
            }
        }

        private void ReadToken()
        {
            var settings = SessionConfiguration == null ? null : SessionConfiguration.AppSettings.Settings;
            if (settings != null && settings["Token"] != null && settings["TokenSecret"] != null)
            {
                Token = settings["Token"].Value.ConvertToEncryptedSecureString();
                TokenSecret = settings["TokenSecret"].Value.ConvertToEncryptedSecureString();
            }
        }

        private DropboxAccountInfo GetAccountInfo(HttpStatusCode[] ignoreCodes)
        {
            return (DropboxAccountInfo)Http.SendRequestGetResponseJsonObject(this, new Uri(ApiUrl, "1/account/info"), "GET", typeof(DropboxAccountInfo), ignoreCodes);
        }

        #endregion

        #region IOAuthV1

        public string URL { get; set; }

        public SecureString ApplicationKey { get; set; }

        public SecureString ApplicationSecret { get; set; }

        public SecureString Token { get; set; }

        public SecureString TokenSecret { get; set; }

        /// <summary>
        /// The url with its query and the OAuth 1 parameters, signed (HMAC-SHA1) with the
        /// application's secret and the token's secret; without a token, no oauth_token is sent.
        /// </summary>
        public string GetSignedUrl(Uri url, string httpRequestMethod)
        {
            var parameters = url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty))
                .ToList();
            parameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", ApplicationKey.ConvertToUnsecureString()));
            parameters.Add(new KeyValuePair<string, string>("oauth_nonce", Guid.NewGuid().ToString("N")));
            parameters.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
            parameters.Add(new KeyValuePair<string, string>("oauth_timestamp", new PosixDateTime(DateTime.UtcNow).PosixTime.ToString()));
            if (Token != null)
            {
                parameters.Add(new KeyValuePair<string, string>("oauth_token", Token.ConvertToUnsecureString()));
            }
            parameters.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));

            string normalized = string.Join("&", parameters
                .Select(p => new { Key = OAuthBase.UrlEncode(p.Key), Value = OAuthBase.UrlEncode(p.Value) })
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            string baseUrl = url.GetLeftPart(UriPartial.Path);
            string signatureBase = httpRequestMethod.ToUpperInvariant() + "&" + OAuthBase.UrlEncode(baseUrl) + "&" + OAuthBase.UrlEncode(normalized);
            string key = OAuthBase.UrlEncode(ApplicationSecret.ConvertToUnsecureString()) + "&" + (TokenSecret == null ? string.Empty : OAuthBase.UrlEncode(TokenSecret.ConvertToUnsecureString()));

            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
                return baseUrl + "?" + normalized + "&oauth_signature=" + OAuthBase.UrlEncode(signature);
            }
        }

        /// <summary>
        /// Gets a request token, puts the sign-in page's Uri for it in Tag and calls the handler,
        /// which puts the code the page showed in Tag (false from it gives false); then trades
        /// the request token and the code for the access token, which Token and TokenSecret hold.
        /// </summary>
        public bool? GetAccessToken(Uri requestUrl, Uri loginUrl, Uri accessUrl, RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            Token = TokenSecret = null;
            SetToken(Http.SendRequestGetResponseString(this, requestUrl, "POST", null));
            Tag = new Uri(loginUrl + "?oauth_token=" + OAuthBase.UrlEncode(Token.ConvertToUnsecureString()));

            if (!requestCredentials(this, user => { }, secret => { }))
            {
                return false;
            }

            SetToken(Http.SendRequestGetResponseString(this, new Uri(accessUrl + "?oauth_verifier=" + OAuthBase.UrlEncode((string)Tag)), "POST", null));
            return true;
        }

        /// <summary>
        /// Takes oauth_token and oauth_token_secret from a form-encoded answer.
        /// </summary>
        private void SetToken(string response)
        {
            var values = response.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            Token = values["oauth_token"].ConvertToSecureString();
            TokenSecret = values["oauth_token_secret"].ConvertToSecureString();
        }

        #endregion

        #region Requests

        /// <summary>
        /// The path in the account ("/" for its root) of a path in either form.
        /// </summary>
        internal string GetAccountPath(string path)
        {
            string absolute = PathHelper.GetAbsolutePath(path);
            return "/" + absolute.Substring(PathHelper.AbsoluteRootPath.Length).TrimEnd('/');
        }

        /// <summary>
        /// The address of a call ("metadata", "files", "files_put") on a host for a path.
        /// </summary>
        internal Uri GetUrl(Uri host, string call, string path, string query = "")
        {
            var names = GetAccountPath(path).Split('/').Select(TransportHttpHelper.GetUriEscapeDataString);
            return new Uri(host, "1/" + call + "/dropbox" + string.Join("/", names) + query);
        }

        /// <summary>
        /// Null when there is no such file or folder.
        /// </summary>
        internal DropboxMetadata GetMetadata(string path, bool list = false)
        {
            return (DropboxMetadata)Http.SendRequestGetResponseJsonObject(this, GetUrl(ApiUrl, "metadata", path, list ? string.Empty : "?list=false"), "GET", typeof(DropboxMetadata), new[] { HttpStatusCode.NotFound });
        }

        /// <summary>
        /// A file operation ("create_folder", "delete", "move") with its path parameters, each
        /// given as name and path.
        /// </summary>
        internal void FileOperation(string call, HttpStatusCode[] ignoreCodes, params string[] paths)
        {
            string query = "?root=dropbox";
            for (int i = 0; i + 1 < paths.Length; i += 2)
            {
                query += "&" + paths[i] + "=" + TransportHttpHelper.GetUriEscapeDataString(GetAccountPath(paths[i + 1]));
            }
            Http.SendRequestGetResponseObject(this, new Uri(ApiUrl, "1/fileops/" + call + query), "POST", null, ignoreCodes);
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
