/*
 * Builds synchronous HttpWebRequest calls and reads their replies as strings, streams, XML
 * documents or objects read by the data-contract XML or JSON serializers. All requests share one
 * cookie container and the default credentials, and each read records the reply's status in
 * LastHttpStatusCode. Failures go through HandleException, which rethrows anything but an HTTP
 * protocol error and lets the caller name status codes to ignore; the read then returns its
 * default value, null or empty. Retry and sleep settings are read lazily from a configuration
 * collection, with fallbacks. Logging goes through two optional delegates, and the constructor
 * installs a process-wide certificate callback.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Configuration;
using System.Security.Authentication;
using System.Net.Security;

namespace WDHttpHelper
{
    public class HttpHelper
    {
        #region Helper Functions
        /// <summary>
        /// Used as method names both here and in BaseWebRequest's method switch; GET is also the
        /// fallback in GetRequest.
        /// </summary>
        public const string REST_METHOD_GET = "GET";
        public const string REST_METHOD_PUT = "PUT";
        public const string REST_METHOD_POST = "POST";

        /// <summary>
        /// The key in a WebException's Data under which the body of its error reply is kept: the
        /// reply's stream reads only once.
        /// </summary>
        public const string RESPONSE_BODY = "ResponseBody";

        /// <summary>
        /// The separators that Tokenize splits on. The field is static and its array can be
        /// changed, so a change affects every caller.
        /// </summary>
        public static char[] PathDelimiters = new[] { '/', '\\' };

        /// <summary>
        /// In CertificateValidationCallback, ValidateWAN covers hosts given as DNS names and
        /// ValidateLAN covers any other host type, such as an IP address.
        /// </summary>
        public bool ValidateWAN { get; set; }
        public bool ValidateLAN { get; set; }
        /// <summary>
        /// Added to the extra store when a server certificate's chain is rebuilt in
        /// CertificateValidationCallback.
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }
        public KeyValueConfigurationCollection Config { get; private set; }
        public string RootFolder { get; private set; }

        /// <summary>
        /// Optional sinks that receive a message or stream, a location and a force flag; the
        /// WriteLog overloads call them and swallow anything they throw.
        /// </summary>
        public Action<string, string, bool> LogString;
        public Action<Stream, string, bool> LogStream;

        /// <summary>
        /// Attached to every request that GetRequest builds, so cookies set by one reply go out
        /// with later requests.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();
        public CookieContainer Cookies
        {
            get
            {
                return _cookies;
            }
        }

        private object _syncRoot = new object();
        /// <summary>
        /// Timeout in milliseconds for WebRequest (default of 30 minutes)
        /// </summary>
        private int _WebRequestTimeout = 1800000;
        /// <summary>
        /// Applied as HttpWebRequest.Timeout, in milliseconds, to each request built by GetRequest.
        /// </summary>
        public int WebRequestTimeout
        {
            get
            {
                return this._WebRequestTimeout;
            }
            set
            {
                this._WebRequestTimeout = value;
            }
        }

        private ulong _retryCount; // Number of times to retry; default is 15 times
        /// <summary>
        /// Read from the "RetryCount" config key on first use and then cached. A null Config, a
        /// missing key, an unparseable value or 0 all give 15. Because 0 also means "not loaded
        /// yet", a configured 0 ends up as 15 too.
        /// </summary>
        public ulong RetryCount
        {
            get
            {
                if (0UL == _retryCount)
                {
                    try
                    {
                        _retryCount = Convert.ToUInt64(Config["RetryCount"].Value.ToString());
                    }
                    catch
                    {
                    }

                    if (0UL == _retryCount)
                        _retryCount = 15;
                }

                return _retryCount;
            }
        }

        private TimeSpan? _sleepTime; // Number of milliseconds to sleep between retries; Default is 10 seconds
        /// <summary>
        /// Read from the "SleepTime" key as milliseconds and cached after the first read. For
        /// example, "2500" gives 2.5 seconds, while a missing, invalid or 0 value gives 10 seconds.
        /// </summary>
        public TimeSpan SleepTime
        {
            get
            {
                if (!(_sleepTime.HasValue && _sleepTime != null))
                {
                    ulong ms = 0;

                    try
                    {
                        ms = Convert.ToUInt64(Config["SleepTime"].Value.ToString());
                    }
                    catch
                    {
                    }

                    if (0UL == ms)
                        ms = 10 * 1000; // 10 seconds

                    _sleepTime = TimeSpan.FromMilliseconds(ms);
                }

                return _sleepTime.Value;
            }
        }

        private ulong _uploadRetryCount; // Number of times to retry file uploads; default is 15 times
        /// <summary>
        /// Follows the same rules as RetryCount, using the "UploadRetryCount" key.
        /// </summary>
        public ulong UploadRetryCount
        {
            get
            {
                if (0UL == this._uploadRetryCount)
                {
                    try
                    {
                        _uploadRetryCount = Convert.ToUInt64(Config["UploadRetryCount"].Value.ToString());
                    }
                    catch
                    {
                    }

                    if (0UL == _uploadRetryCount)
                        _uploadRetryCount = 15;
                }

                return _uploadRetryCount;
            }
        }

        private TimeSpan? _uploadSleepTime; // Number of milliseconds to sleep between upload retries; Default is 10 seconds
        /// <summary>
        /// Follows the same rules as SleepTime, using the "UploadSleepTime" key.
        /// </summary>
        public TimeSpan UploadSleepTime
        {
            get
            {
                if (!(this._uploadSleepTime.HasValue && this._uploadSleepTime != null))
                {
                    ulong ms = 0;

                    try
                    {
                        ms = Convert.ToUInt64(Config["UploadSleepTime"].Value.ToString());
                    }
                    catch
                    {
                    }

                    if (0UL == ms)
                        ms = 10 * 1000; // 10 seconds

                    _uploadSleepTime = TimeSpan.FromMilliseconds(ms);
                }

                return _uploadSleepTime.Value;
            }
        }

        private HttpStatusCode _LastHttpStatusCode = HttpStatusCode.OK;
        /// <summary>
        /// Set by SaveHttpStatus on a reply and by HandleException on a protocol error. On a shared
        /// helper it reflects whichever call finished most recently.
        /// </summary>
        public HttpStatusCode LastHttpStatusCode
        {
            get
            {
                return _LastHttpStatusCode;
            }
            protected set
            {
                _LastHttpStatusCode = value;
            }
        }
        #endregion

        /// <summary>
        /// The ServicePointManager settings are static for the whole process. Each new HttpHelper
        /// replaces the certificate callback, so the instance built last decides for every request,
        /// and its ValidateWAN, ValidateLAN and Certificate values are the ones used.
        /// </summary>
        public HttpHelper(KeyValueConfigurationCollection config = null, string rootFolder = null, X509Certificate2 certificate = null, bool validateWAN = true, bool validateLAN = true)
        {
            this.Config = config;
            this.RootFolder = rootFolder;
            this.Certificate = certificate;
            this.ValidateWAN = validateWAN;
            this.ValidateLAN = validateLAN;

            // Use a callback to decide which server certificates are accepted
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(CertificateValidationCallback);

            // We don't care about 100-Continue response so disable it
            ServicePointManager.Expect100Continue = false;

            // Raises the default number of concurrent connections per host to 10.
            ServicePointManager.DefaultConnectionLimit = 10;
        }

        /// <summary>
        /// Requests built after this call get the new empty container; requests already built keep
        /// the old one.
        /// </summary>
        public void ResetCookies()
        {
            _cookies = new CookieContainer();
        }

        /// <summary>
        /// If the path passed in matches the base url to the service, replace it with
        /// the server directory depending on our RootFolder paramater.
        /// </summary>
        /// <param name="basePath">first private to check our url against</param>
        /// <param name="path">Full Uri returned from URL, usually from Original Path headers</param>
        /// <returns>local path</returns>
        public string ConvertPath(string basePath, string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (path.StartsWith(basePath))
                return path.Replace(basePath, "\\" + this.RootFolder + "\\");

            return path;
        }

        /// <summary>
        /// Joins the pairs as key=value with '&amp;', in dictionary order. Values are escaped with
        /// Uri.EscapeDataString and keys are left as given; a null or empty value gives "key=". For
        /// example, {a:"x y", b:""} gives "a=x%20y&amp;b=".
        /// </summary>
        public string GetParameters(Dictionary<string, string> keyValuePairs)
        {
            string s = string.Empty;

            foreach (string key in keyValuePairs.Keys)
            {
                s += "&" + key + "=";

                string value = keyValuePairs[key];
                if (!string.IsNullOrEmpty(value))
                {
                    s += Uri.EscapeDataString(value);
                }
            }

            // Drops the leading '&' added before the first pair; an empty dictionary yields an
            // empty string.
            if (s.StartsWith("&"))
                s = s.Substring(1, s.Length - 1);

            // comply with oData query options encoding rules
            s = s.Replace("(", "%28");
            // These replacements run over the whole string, keys included; for example, a value
            // "f(1)" ends up as "f%281%29".
            s = s.Replace(")", "%29");
            s = s.Replace("!", "%21");
            s = s.Replace("'", "%27");

            return s;
        }

        public HttpWebRequest GetRequest(Uri url, string param, string method = null, bool logInfo = true)
        {
            string rest_method = string.IsNullOrEmpty(method) ? REST_METHOD_GET : method;

            if (!param.Contains("rest_method="))
            {
                var nvc = new Dictionary<string, string>();
                nvc.Add("rest_method", rest_method);
                param = param + (param.Contains("?") ? "&" : "?") + GetParameters(nvc);
            }

            Uri uri = new Uri(url, param);

            if (logInfo)
                WriteLog(uri);

            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            request.Timeout = WebRequestTimeout;
            request.MaximumAutomaticRedirections = 10;
            request.AllowAutoRedirect = true;

            request.Method = rest_method;

            // A POST starts with an empty body; a caller that writes a body must set its own
            // ContentLength.
            if (request.Method == HttpHelper.REST_METHOD_POST)
                request.ContentLength = 0;

            // Cookies and the process's default credentials are attached together.
            if (_cookies != null)
            {
                request.CookieContainer = _cookies;
                request.Credentials = CredentialCache.DefaultCredentials;
            }

            return request;
        }

        /// <summary>
        /// No ignore codes are passed, so a protocol error that carries an HTTP status other than
        /// OK is rethrown. The response returned is not disposed here; the caller owns it.
        /// </summary>
        public System.Net.WebResponse GetResponse(System.Net.HttpWebRequest request, bool logInfo = true, bool logStatus = false)
        {
            WebResponse response = null;

            try
            {
                // Get the response from the server
                response = request.GetResponse();

                SaveHttpStatus(response, logStatus);
            }
            catch (Exception ex)
            {
                HandleException(ex, null, null, logInfo);
            }

            return response;
        }

        /// <summary>
        /// Returns null when the error's status is listed in ignoreCodes; otherwise it behaves like
        /// the overload above.
        /// </summary>
        public System.Net.HttpWebResponse GetResponse(System.Net.HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            HttpWebResponse response = null;

            try
            {
                // Get the response from the server
                response = request.GetResponse() as HttpWebResponse;

                SaveHttpStatus(response, logStatus);
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }

            return response;
        }

        /// <summary>
        /// The response is disposed after reading. With a null type only the status is recorded,
        /// and null is returned.
        /// </summary>
        public object GetResponseObject(System.Net.HttpWebRequest request, Type type = null, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            object result = null;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);

                    if (null != type)
                        result = GetResponseObject(response, type, logInfo);
                }
            }
            catch (Exception e)
            {
                HandleException(e, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// The whole body is buffered through GetResponseMemoryStream, logged, and then read by
        /// DataContractSerializer; an empty body gives null. The log sink receives the same stream
        /// that the serializer reads next, so a sink that reads it must leave it at position 0. The
        /// response stream is consumed by this call.
        /// </summary>
        public object GetResponseObject(System.Net.WebResponse response, Type type, bool logInfo = true)
        {
            var result = default(object);

            using (var memory = GetResponseMemoryStream(response))
            {
                if (logInfo)
                {
                    WriteLog(response.ResponseUri);
                    WriteLog(memory);
                }
                var xml = new DataContractSerializer(type);
                if (memory != null)
                    result = xml.ReadObject(memory);
            }
            return result;
        }

        /// <summary>
        /// The JSON counterpart of GetResponseObject. It always deserializes, so type must not be
        /// null.
        /// </summary>
        public object GetResponseJsonObject(System.Net.HttpWebRequest request, Type type, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            object result = null;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);

                    result = GetResponseJsonObject(response, type, logInfo);
                }
            }
            catch (System.Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// Same steps as the XML object reader, using DataContractJsonSerializer on the UTF-8 bytes
        /// of the body.
        /// </summary>
        public object GetResponseJsonObject(System.Net.WebResponse response, Type type, bool logInfo = true)
        {
            object result = null;

            using (var memory = GetResponseMemoryStream(response))
            {
                if (logInfo)
                {
                    WriteLog(response.ResponseUri);
                    WriteLog(memory);
                }

                DataContractJsonSerializer ser = new DataContractJsonSerializer(type);
                if (memory != null)
                    result = ser.ReadObject(memory);
            }

            return result;
        }

        public XmlDocument GetResponseXmlDocument(System.Net.HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            XmlDocument result = null;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);

                    result = GetResponseXmlDocument(response, logInfo);
                }
            }
            catch (Exception e)
            {
                HandleException(e, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// An empty body returns null rather than an empty document; otherwise XmlDocument.Load
        /// parses the buffered UTF-8 bytes.
        /// </summary>
        public XmlDocument GetResponseXmlDocument(System.Net.WebResponse response, bool logInfo = true)
        {
            XmlDocument doc = null;

            using (var memory = GetResponseMemoryStream(response))
            {
                if (logInfo)
                {
                    WriteLog(response.ResponseUri);
                    WriteLog(memory);
                }

                if (memory != null)
                {
                    doc = new XmlDocument();
                    doc.Load(memory);
                }
            }

            return doc;
        }

        /// <summary>
        /// Returns an empty string, not null, when the error's status is ignored.
        /// </summary>
        public string GetResponseString(System.Net.HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            string result = string.Empty;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);

                    result = GetResponseString(response, logInfo);
                }
            }
            catch (Exception e)
            {
                HandleException(e, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// Unlike the other readers, this one logs the decoded text after reading it, so the log
        /// sink never touches the stream. An empty body gives an empty string.
        /// </summary>
        public string GetResponseString(System.Net.WebResponse response, bool logInfo = true)
        {
            var result = string.Empty;

            using (var memory = GetResponseMemoryStream(response))
            {
                if (memory != null)
                {
                    using (TextReader reader = new StreamReader(memory, true))
                    {
                        result = reader.ReadToEnd();

                        if (logInfo)
                        {
                            WriteLog(response.ResponseUri);
                            WriteLog(result);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Neither the response nor the stream is disposed here. The returned stream belongs to the
        /// caller, and closing it releases the connection.
        /// </summary>
        public Stream GetResponseStream(System.Net.HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            Stream result = null;

            try
            {
                WebResponse response = request.GetResponse();

                SaveHttpStatus(response, logStatus);

                result = response.GetResponseStream();
            }
            catch (Exception e)
            {
                HandleException(e, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the body is empty or the error is ignored; a null stream is still
        /// passed to the log sink.
        /// </summary>
        public MemoryStream GetResponseMemoryStream(System.Net.HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            // Copies the response into an in memory stream that can be worked with more reliably.
            MemoryStream result = null;

            try
            {
                WebResponse response = request.GetResponse();

                SaveHttpStatus(response, logStatus);

                result = GetResponseMemoryStream(response);

                if (logInfo)
                {
                    WriteLog(response.ResponseUri);
                    WriteLog(result);
                }
            }
            catch (Exception e)
            {
                HandleException(e, ignoreCodes, msgHeader, logInfo);
            }

            return result;
        }

        /// <summary>
        /// The body is decoded as UTF-8 and re-encoded, so the returned bytes are UTF-8 whatever
        /// charset the reply declared. A byte-order mark is not carried over, and bytes that are
        /// invalid in UTF-8 become replacement characters. An empty body returns null, and
        /// disposing the reader closes the response stream.
        /// </summary>
        public MemoryStream GetResponseMemoryStream(System.Net.WebResponse response)
        {
            MemoryStream stream = null;

            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var responseMemory = sr.ReadToEnd();

                if (!string.IsNullOrEmpty(responseMemory))
                {
                    byte[] byteArray = Encoding.UTF8.GetBytes(responseMemory);
                    stream = new MemoryStream(byteArray);
                }
            }

            return stream;
        }

        /// <summary>
        /// Unwraps one level: the exception or its direct inner exception must be a WebException
        /// with status ProtocolError, or the original is rethrown. The reply's status is then
        /// stored and checked against ignoreCodes; an ignored code returns normally, and any other
        /// status that is not OK rethrows ex. For example, a 404 with ignoreCodes {NotFound} is
        /// logged with an "Ignore: " header, without forced logging, and the method returns.
        /// </summary>
        public void HandleException(Exception ex, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true)
        {
            WebException wex = ex as WebException;
            if (wex == null)
            {
                var inner = ex.InnerException;
                if (inner == null)
                    throw ex;

                wex = inner as WebException;
                if (wex == null)
                    throw ex;
            }

            // Only handle protocol exceptions
            if (wex.Status != WebExceptionStatus.ProtocolError)
                throw ex;

            // Reset first, so OK stands when the exception carries no reply.
            LastHttpStatusCode = HttpStatusCode.OK;

            // Get the HttpWebResponse object that is stored in the response
            // property of the WebException object.
            HttpWebResponse error = (HttpWebResponse)wex.Response;
            if (error != null)
                LastHttpStatusCode = error.StatusCode;

            bool ignoreCode = false;
            if (ignoreCodes != null)
            {
                foreach (var code in ignoreCodes)
                {
                    if (code == LastHttpStatusCode)
                    {
                        ignoreCode = true;
                        break;
                    }
                }
            }

            // Reading or logging the body sits in its own try, so a failure there cannot replace
            // the outcome decided below.
            try
            {
                // The body is kept with the exception, so it still reaches its reader after it is logged.
                string body;
                HttpStatusCode status;
                GetWebExceptionResponse(wex, out body, out status);
                if (logInfo)
                {
                    string header = string.IsNullOrEmpty(msgHeader) ? string.Empty : msgHeader + " - ";
                    // For example, with msgHeader "Upload" and an ignored code, the line starts
                    // "Ignore: Upload - " and is followed by the status description and the
                    // exception message. Forced logging is used only for codes that are not
                    // ignored.
                    header = ignoreCode ? "Ignore: " + header : header;
                    WriteLog(string.Format("{0}{1} - {2}", header, error.StatusDescription, ex.Message), string.Empty, !ignoreCode);
                    WriteLog(new MemoryStream(Encoding.UTF8.GetBytes(body)), string.Empty, !ignoreCode);
                }
            }
            catch
            {
            }

            if (!ignoreCode)
            {
                if (LastHttpStatusCode != HttpStatusCode.OK)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns "" and OK unless ex is itself a WebException that carries a reply; inner
        /// exceptions are not searched. The reply stream reads only once, so the first call caches
        /// the body in wex.Data and later calls get the same text. This includes a caller reading
        /// it after HandleException rethrows.
        /// </summary>
        public void GetWebExceptionResponse(Exception ex, out string response, out HttpStatusCode status)
        {
            response = "";
            status = HttpStatusCode.OK;

            if (ex != null)
            {
                WebException wex = ex as WebException;

                if (wex != null)
                {
                    HttpWebResponse error = (HttpWebResponse)wex.Response;

                    if (error != null)
                    {
                        status = error.StatusCode;

                        // Get the HttpWebResponse object that is stored in the response
                        // property of the WebException object; its body is read once and kept.
                        if (!wex.Data.Contains(RESPONSE_BODY))
                        {
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(error.GetResponseStream()))
                            {
                                wex.Data[RESPONSE_BODY] = reader.ReadToEnd();
                            }
                        }
                        response = (string)wex.Data[RESPONSE_BODY];
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions thrown by the sink are swallowed, so logging never makes a request fail.
        /// </summary>
        public void WriteLog(Stream inStream, string location = "", bool forceLogging = false)
        {
            try
            {
                if (LogStream != null)
                    LogStream(inStream, location, forceLogging);
            }
            catch
            {
            }
        }

        public void WriteLog(string message, string location = "", bool forceLogging = false)
        {
            try
            {
                if (LogString != null)
                    LogString(message, location, forceLogging);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the text after the first '?', or the whole string when there is none, and splits
        /// it on '&amp;' and then '='. For example, "?a=1&amp;b&amp;c=x=y" gives a=1, b="" and c=x,
        /// dropping anything after a second '='. Values stay escaped, and NameValueCollection joins
        /// the values of a repeated key.
        /// </summary>
        private NameValueCollection GetQueryParameters(string dataWithQuery)
        {
            var parameters = new NameValueCollection();

            string[] splitValue = dataWithQuery.Split('?');

            if (splitValue.Length > 0)
            {
                string stringQuery = splitValue.Length > 1 ? splitValue[1] : splitValue[0];

                if (!string.IsNullOrEmpty(stringQuery))
                {
                    string[] keys = stringQuery.Split('&');
                    foreach (var key in keys)
                    {
                        if (key.IndexOf('=') > -1)
                        {
                            string[] pair = key.Split('=');
                            parameters.Add(pair[0], pair[1]);
                        }
                        else
                            parameters.Add(key, string.Empty);
                    }
                }
            }

            return parameters;
        }

        public void WriteLog(System.Uri url)
        {
            try
            {
                if (LogString != null)
                {
                    var parameters = GetQueryParameters(url.Query);
                    StringBuilder sb = new StringBuilder();
                    foreach (string key in parameters.AllKeys)
                    {
                        string value = string.Empty;
                        switch (key)
                        {
                            case "device_user_id":
                            case "device_user_auth_code":
                            case "request_auth_code":
                            case "username":
                            case "password":
                                break;
                            default:
                                value = parameters[key];
                                break;
                        }

                        if (sb.Length == 0)
                        {
                            sb.Append('?');
                        }
                        else
                        {
                            sb.Append('&');
                        }
                        sb.AppendFormat("{0}={1}", key, value);
                    }
                    string modifiedUrl = string.Format("{0}://{1}:{2}{3}{4}"
                                                        , url.Scheme, url.Host, url.Port, url.LocalPath, sb.ToString());
                    LogString(modifiedUrl, string.Empty, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A sender that is not an HttpWebRequest is accepted only when there are no policy errors.
        /// For an HTTP request, checks run only when that host type is enabled by ValidateWAN or
        /// ValidateLAN; otherwise every certificate is accepted.
        /// </summary>
        public bool CertificateValidationCallback(System.Object sender, X509Certificate certificate, X509Chain chainSsl, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Is this a request we even care about?
            var request = sender as HttpWebRequest;

            if (request == null)
                return sslPolicyErrors == SslPolicyErrors.None;

            // Determine if we even have to care about the certificate
            var valid = ValidateLAN && request.RequestUri.HostNameType != UriHostNameType.Dns ||
                        ValidateWAN && request.RequestUri.HostNameType == UriHostNameType.Dns;

            if (!valid)
                return true;

            // Any one of these three errors on its own is rejected at once, and the certificate is
            // logged with forced logging. Combined flags fall through to the default branch.
            switch (sslPolicyErrors)
            {
                case SslPolicyErrors.RemoteCertificateNotAvailable:
                case SslPolicyErrors.RemoteCertificateNameMismatch:
                case SslPolicyErrors.RemoteCertificateChainErrors:

                    // Certificate issues
                    WriteLog(string.Format("SSL policy error = {1}{0}Invalid certificate:{0}{2}", Environment.NewLine, sslPolicyErrors, certificate.ToString().Replace(string.Format("{0}{0}", Environment.NewLine), Environment.NewLine)), string.Empty, true);
                    return false;

                case SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch:
                // Reached for None and for combined flags such as ChainErrors|NameMismatch.
                // Acceptance then depends only on whether a fresh chain for the certificate
                // builds.
                default:

                    // Check to make sure we haven't just got a self signed certificate error
                    bool result = false;

                    // A certificate for another host is refused, whatever other error comes with it.
                    if (certificate != null && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0)
                    {
                        try
                        {
                            var cert = new X509Certificate2(certificate);
                            if (cert != null)
                            {
                                var chain = new X509Chain();
                                // The chain is rebuilt without revocation checks, and Certificate
                                // is added to the stores that Build may search. NoFlag leaves
                                // every other chain rule in force.
                                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                                if (Certificate != null)
                                    chain.ChainPolicy.ExtraStore.Add(Certificate);

                                result = chain.Build(cert);
                            }
                        }
                        catch
                        {
                            result = false;
                        }
                    }

                    if (!result)
                    {
                        if (certificate != null)
                            WriteLog(string.Format("Invalid certificate:{0}{1}", Environment.NewLine, certificate.ToString().Replace(string.Format("{0}{0}", Environment.NewLine), Environment.NewLine)), string.Empty, true);
                    }

                    return result;
            }
        }

        /// <summary>
        /// value must not be null. Splits on '/' and '\' and drops empty parts; for example,
        /// "/a//b\c/" gives [a, b, c].
        /// </summary>
        public static string[] Tokenize(string value)
        {
            List<string> tokens = new List<string>();

            string[] names = value.Split(HttpHelper.PathDelimiters, StringSplitOptions.RemoveEmptyEntries);

            foreach (string name in names)
            {
                var token = name.Trim(HttpHelper.PathDelimiters);

                tokens.Add(token);
            }

            return tokens.ToArray();
        }

        /// <summary>
        /// Only HTTP responses update LastHttpStatusCode; any other kind of WebResponse leaves it
        /// unchanged.
        /// </summary>
        private void SaveHttpStatus(WebResponse response, bool logStatus = false)
        {
            if (response as HttpWebResponse != null)
            {
                LastHttpStatusCode = ((HttpWebResponse)response).StatusCode;
                if (logStatus)
                {
                    WriteLog(LastHttpStatusCode.ToString());
                }
            }
        }
    }
}
