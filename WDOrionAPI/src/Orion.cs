/*
 * Wraps a storage device's HTTP REST interface. Each public operation builds a method string,
 * passes it through GetAuthParams to attach device-user credentials, turns it into a request with
 * HttpHelper against the 1.0 or 2.1 base URI, and maps the XML or JSON reply onto result types.
 * Init must run before any request, because it derives both base URIs, stores the credentials and
 * creates the HttpHelper. Calls share the cached credential string, the login flag, the EULA flag
 * and the last poll time. Create and CreateInstanceById pick the concrete class, and Dispose logs
 * out after a successful login when LogoutOnDispose is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using WDHttpHelper;
using WDLog;
using WDOrionAPI.Concrete;
using WDOrionAPI.Serializable;

namespace WDOrionAPI
{
    /// <summary>
    /// CreateInstanceById matches the ID given here, so passing "default" finds this class. A type
    /// whose attribute ID equals the requested one is built through its (Uri, string, string, int)
    /// constructor.
    /// </summary>
    [OrionAttribute("default")]
    public class Orion : IOrion, IDisposable
    {
        protected const string API_VERSION_1_0 = "/api/1.0/rest/";
        protected const string API_VERSION_2_1 = "/api/2.1/rest/";
        /// <summary>
        /// Lower-case reply words that IsTrue, IsSuccess and IsYes compare against after trimming
        /// and lower-casing. RESULT_STATUS_TRUE and RESULT_STATUS_YES are also sent as parameter
        /// values in requests.
        /// </summary>
        protected const string RESULT_STATUS_TRUE = "true";
        protected const string RESULT_STATUS_SUCCESS = "success";
        protected const string RESULT_STATUS_YES = "yes";
        protected const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x8000000u;
        protected const uint FILE_FLAG_BACKUP_SEMANTICS = 0x2000000u;
        protected const uint SEVERITY_ERROR = 1u;
        protected const uint FACILITY_WIN32 = 7u;
        protected const uint FILE_END = 2u;

        /// <summary>
        /// Cached query fragment "device_user_id=…&amp;device_user_auth_code=…" that GetAuthParams
        /// appends. It stays empty until both credential values are non-empty, and either property
        /// setter rebuilds it once both are set.
        /// </summary>
        protected string _authParams = string.Empty;
        /// <summary>
        /// Trimmed credential values behind DeviceUserID and DeviceUserAuthCode. GetString turns
        /// null into an empty string before they are stored.
        /// </summary>
        protected string _deviceUserID;
        protected string _deviceUserAuthCode;

        /// <summary>
        /// Instance logging delegates. InitLogActions defaults them to the static LogString,
        /// LogStream and LogError, and Dispose clears them. The string and stream delegates are
        /// also handed to HttpHelper.
        /// </summary>
        private Action<string, string, bool> _actionLogString;
        private Action<Stream, string, bool> _actionLogStream;
        private Action<string, string, bool> _actionLogError;
        /// <summary>
        /// Process-wide logger, created lazily by the Logger property and shared by all instances.
        /// </summary>
        private static Logger _logger;
        /// <summary>
        /// Set by Dispose(bool) so that the logout attempt and the delegate clearing run at most
        /// once.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Builds a base client and asks the device for its system information. If the model name
        /// matches one of the two names tested in IsMyBookLiveOrDuo, it disposes the probe and
        /// returns an OrionMBL for the same address instead. The probe has not logged in, so its
        /// disposal sends no logout. The probe's request carries no credentials because _authParams
        /// is still empty.
        /// </summary>
        public static Orion Create(string ipAddress, int timeout = 300000)
        {
            Orion orion = new Orion(ipAddress, timeout);

            if (IsMyBookLiveOrDuo(orion))
            {
                orion.Dispose();
                orion = new OrionMBL(ipAddress, timeout);
            }

            return orion;
        }

        public static Orion CreateInstanceById(string id, string ipAddress, int timeout = 300000)
        {
            return CreateInstanceById(id, new UriBuilder("http", ipAddress, 80).Uri, null, null, timeout);
        }

        /// <summary>
        /// Scans this assembly for types carrying OrionAttribute and picks the first whose ID
        /// equals id, using string.Equals (ordinal, case-sensitive). The chosen type needs a public
        /// constructor taking (Uri, string, string, int), because Activator passes exactly those
        /// four values; otherwise CreateInstance throws. When no attribute matches, a plain Orion
        /// is built, so an unknown id falls back to the base class rather than failing. If several
        /// types share an ID, the order of GetTypes decides.
        /// </summary>
        public static Orion CreateInstanceById(string id, Uri url, string deviceUser = null, string deviceUserAuthCode = null, int timeout = 300000)
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Orion));
            IEnumerable<Type> types = assembly.GetTypes()
                .Where(type => Attribute.IsDefined(type, typeof(OrionAttribute)));

            IEnumerable<Type> matches = types
                .Select(p => p)
                .Where(t => t.GetCustomAttributes(typeof(OrionAttribute), false)
                             .Any(att => ((OrionAttribute)att).ID.Equals(id)));

            if (matches.Count() > 0)
            {
                return (Orion)Activator.CreateInstance(matches.First(), new object[] { url, deviceUser, deviceUserAuthCode, timeout });
            }

            return new Orion(url, deviceUser, deviceUserAuthCode, timeout);
        }

        /// <summary>
        /// Main constructor. The log delegates must exist before Init, because Init copies them
        /// into the new HttpHelper.
        /// </summary>
        public Orion(Uri url, string deviceUserID = null, string deviceUserAuthCode = null, int timeout = 300000)
        {
            InitLogActions();
            Init(url, deviceUserID, deviceUserAuthCode, timeout);
        }

        /// <summary>
        /// The only constructor that fills IPAddress. The URI already carries the 1.0 path, and
        /// Init resolves the absolute API paths again, so the result is the same as starting from
        /// the bare host.
        /// </summary>
        public Orion(string ipAddress, int timeout = 300000)
        {
            InitLogActions();
            IPAddress = ipAddress;
            UriBuilder url = new UriBuilder("http", ipAddress, 80, API_VERSION_1_0);
            Init(url.Uri, null, null, timeout);
        }

        /// <summary>
        /// For subclasses that call Init themselves. Until they do, _httpHelper is null, so
        /// Timeout, LastHttpStatusCode and the request methods would throw NullReferenceException.
        /// </summary>
        protected Orion()
        {
            InitLogActions();
        }

        /// <summary>
        /// Stays null for instances built from a Uri, because only the string constructor sets it.
        /// </summary>
        public string IPAddress { get; private set; }

        /// <summary>
        /// When true, GetAuthParams first makes sure a login happened. It then relies on HttpHelper
        /// cookies instead of query credentials, as long as the helper holds cookies.
        /// </summary>
        public bool UseCookies { get; set; }

        /// <summary>
        /// Filled only by a successful LocalLogin with the trimmed values, and cleared by a
        /// successful Logout.
        /// </summary>
        public string LocalUsername { get; set; }

        public string LocalPassword { get; set; }

        /// <summary>
        /// Init sets this to true. Dispose then sends a logout if LoginSuccess is set.
        /// </summary>
        public bool LogoutOnDispose { get; set; }

        /// <summary>
        /// Copied from GeneratedTime of the last parsed metadb_info reply, after negative values
        /// are clamped to 0. It stays 0 until such a reply arrives.
        /// </summary>
        public uint LastPollTime { get; protected set; }

        /// <summary>
        /// Delegates to HttpHelper, so Init must have run first. LocalLogin, Login and Logout
        /// overwrite it with 20000 for one request and restore it in a finally block.
        /// </summary>
        public int Timeout
        {
            get { return _httpHelper.WebRequestTimeout; }
            set { _httpHelper.WebRequestTimeout = value; }
        }

        public HttpStatusCode LastHttpStatusCode
        {
            get { return _httpHelper.LastHttpStatusCode; }
        }

        /// <summary>
        /// Absolute base URIs for API 1.0 and 2.1 that most requests are built against. Init sets
        /// them, and the public setters let callers point the client elsewhere.
        /// </summary>
        public Uri URLToUseV1 { get; set; }

        public Uri URLToUseV2 { get; set; }

        /// <summary>
        /// The setter trims the value and rebuilds _authParams only when both credentials are
        /// non-empty. Assigning null or empty to either one leaves the previously built _authParams
        /// unchanged.
        /// </summary>
        public string DeviceUserID
        {
            get { return _deviceUserID; }
            set
            {
                _deviceUserID = GetString(value);
                if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
                {
                    _authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);
                }
            }
        }

        public string DeviceUserAuthCode
        {
            get { return _deviceUserAuthCode; }
            set
            {
                _deviceUserAuthCode = GetString(value);
                if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
                {
                    _authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);
                }
            }
        }

        /// <summary>
        /// Set by LocalLogin and by a successful Login, and cleared by Logout and Dispose.
        /// CheckLogin reads it to skip repeat logins; Logout and Dispose read it to decide whether
        /// a logout request is needed.
        /// </summary>
        public bool LoginSuccess { get; set; }

        /// <summary>
        /// Reads the firmware string from the version endpoint and turns it into a four-part
        /// Version. Splitting on '.' and '-' drops empty pieces, so "1.02.04-123" gives four parts
        /// and Version 1.2.4.123. Three parts get a zero revision, and fewer than three return
        /// null. A non-numeric part makes the Version constructor throw FormatException.
        /// </summary>
        public Version GetFirmwareVersion()
        {
            Version fwVersion = null;
            string method = "version";
            // GetAuthParams is not called here, so no credentials are appended to this request.
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            FWVersion result = _httpHelper.GetResponseObject(request, typeof(FWVersion)) as FWVersion;

            if (result != null && !string.IsNullOrEmpty(result.Firmware))
            {
                string[] parts = result.Firmware.Split(new char[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length >= 4)
                {
                    fwVersion = new Version(string.Format("{0}.{1}.{2}.{3}", parts[0], parts[1], parts[2], parts[3]));
                }
                else if (parts.Length >= 3)
                {
                    fwVersion = new Version(string.Format("{0}.{1}.{2}.0", parts[0], parts[1], parts[2]));
                }
            }

            return fwVersion;
        }

        /// <summary>
        /// Sends PUT firmware_info. Returns true only when the reply's /firmware_info/status text
        /// is "success" after trimming and lower-casing; a null document gives false.
        /// </summary>
        public bool RetrieveFirmwareUpdateInformationFromUpdateServer()
        {
            string method = "firmware_info";
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, "PUT", true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                string status = GetFieldData(doc, "/firmware_info/status");
                return IsSuccess(status);
            }

            return false;
        }

        /// <summary>
        /// Plain GET of the same firmware_info resource, deserialized straight into
        /// FirmwareUpdateInformation. A reply of another type yields null through the as-cast.
        /// </summary>
        public FirmwareUpdateInformation GetCachedFirmwareUpdateInformation()
        {
            string method = "firmware_info";
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);

            return _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateInformation)) as FirmwareUpdateInformation;
        }

        /// <summary>
        /// Asks the device to install the image at the given URL with PUT firmware_update?image=….
        /// Returns the success test on /firmware_update/status, or false when no document comes
        /// back.
        /// </summary>
        public bool StartFirmwareUpdate(string urlToFirmwareImage)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("image", urlToFirmwareImage);

            string methodWithParams = string.Format("firmware_update?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                string status = GetFieldData(doc, "/firmware_update/status");
                return IsSuccess(status);
            }

            return false;
        }

        /// <summary>
        /// GET on the same firmware_update resource that StartFirmwareUpdate PUTs to, read back as
        /// FirmwareUpdateProgress.
        /// </summary>
        public FirmwareUpdateProgress GetFirmwareUpdateProgress()
        {
            string method = "firmware_update";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);

            return _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateProgress)) as FirmwareUpdateProgress;
        }

        /// <summary>
        /// Copies fourteen fields from the system_information XML. GetFieldData returns an empty
        /// string for any missing element, so absent fields are empty rather than null. Only a
        /// missing document gives a null result.
        /// </summary>
        public SystemInformation GetSystemInformation()
        {
            SystemInformation result = null;
            string method = "system_information";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                result = new SystemInformation();

                result.Manufacturer = GetFieldData(doc, "/system_information/manufacturer");
                result.ManufacturerUrl = GetFieldData(doc, "/system_information/manufacturer_url");
                result.ModelDescription = GetFieldData(doc, "/system_information/model_description");
                result.ModelName = GetFieldData(doc, "/system_information/model_name");
                result.ModelUrl = GetFieldData(doc, "/system_information/model_url");
                result.ModelNumber = GetFieldData(doc, "/system_information/model_number");
                result.HostName = GetFieldData(doc, "/system_information/host_name");
                result.Capacity = GetFieldData(doc, "/system_information/capacity");
                result.SerialNumber = GetFieldData(doc, "/system_information/serial_number");
                result.MasterDriveSerialNumber = GetFieldData(doc, "/system_information/master_drive_serial_number");
                result.MacAddress = GetFieldData(doc, "/system_information/mac_address");
                result.Uuid = GetFieldData(doc, "/system_information/uuid");
                result.WD2GoServer = GetFieldData(doc, "/system_information/wd2go_server");
                result.DLNAServer = GetFieldData(doc, "/system_information/dlna_server");
            }

            return result;
        }

        public SystemState GetSystemState()
        {
            string method = "system_state";
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(SystemState)) as SystemState;
        }

        /// <summary>
        /// destination is appended as a path segment exactly as given, so the default empty string
        /// requests internet_access/ with a trailing slash. Returns true only when
        /// /internet_access/connectivity exists and reads "true"; a missing node or document gives
        /// false.
        /// </summary>
        public bool GetInternetAccess(string destination = "")
        {
            bool result = false;
            string method = "internet_access/" + destination;
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                XmlNode connectivityNode = doc.SelectSingleNode("/internet_access/connectivity");

                if (connectivityNode != null)
                {
                    result = IsTrue(connectivityNode.InnerText);
                }
            }

            return result;
        }

        public OwnerConfiguration GetOwnerConfiguration()
        {
            string method = "owner_configuration";
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(OwnerConfiguration)) as OwnerConfiguration;
        }

        /// <summary>
        /// Requests a halt. EncodeToBase64 encodes the password (an empty password stays empty),
        /// and it is sent as pw with owner in the query. state=halt appears in the query and again
        /// as the form body written by AddRequestContent. The body must be written before
        /// GetResponseObject sends the request, and the reply content is ignored.
        /// </summary>
        public void Shutdown(string adminUserName, string adminPassword)
        {
            string pw = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("owner", adminUserName);
            parameters.Add("pw", pw);
            parameters.Add("state", "halt");

            string methodWithParams = string.Format("shutdown?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            // The dictionary is reused for the body, so only state=halt goes there. owner and pw
            // stay in the URL only.
            parameters.Clear();
            parameters.Add("state", "halt");
            string data = _httpHelper.GetParameters(parameters);

            AddRequestContent(request, data);
            _httpHelper.GetResponseObject(request);
        }

        /// <summary>
        /// Only a positive answer is cached. Once it is true, later calls skip the request, while a
        /// false or missing reply is asked again next time. NotFound is in the status-code list
        /// given to GetResponseObject for this query.
        /// </summary>
        public bool IsEULAAccepted()
        {
            if (_isEULAAAccepted)
            {
                return true;
            }

            string method = "eula_acceptance";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            EulaAcceptance result = _httpHelper.GetResponseObject(request, typeof(EulaAcceptance), new HttpStatusCode[] { HttpStatusCode.NotFound }) as EulaAcceptance;

            if (result != null && IsYes(result.Accepted))
            {
                _isEULAAAccepted = true;
            }

            return _isEULAAAccepted;
        }

        /// <summary>
        /// Does nothing when IsEULAAccepted already reports true, and that check also fills the
        /// cache. Otherwise it POSTs accepted=yes and sets the cached flag without reading the
        /// reply, so a call that returns without throwing counts as accepted. The method is
        /// virtual, so subclasses may replace this flow.
        /// </summary>
        public virtual void AcceptEULA()
        {
            if (IsEULAAccepted())
            {
                return;
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("accepted", RESULT_STATUS_YES);

            string methodWithParams = string.Format("eula_acceptance?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
            _httpHelper.GetResponseObject(request);
            _isEULAAAccepted = true;
        }

        /// <summary>
        /// storage_usage is served from the 2.1 base URI, unlike most methods here.
        /// </summary>
        public StorageUsage GetStorageUsage()
        {
            string method = "storage_usage";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV2, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(StorageUsage)) as StorageUsage;
        }

        /// <summary>
        /// Reads the auto-update schedule as FirmwareUpdateConfig, with credentials attached.
        /// </summary>
        public FirmwareUpdateConfig GetAutoUpdateFirmware()
        {
            string method = "firmware_update_configuration";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateConfig)) as FirmwareUpdateConfig;
        }

        /// <summary>
        /// Sends auto_install as "enable" or "disable", plus day and hour exactly as given. Throws
        /// when the reply is missing or its status is not "success"; the message names the
        /// requested state.
        /// </summary>
        public virtual void SetAutoUpdateFirmware(bool enabled, string adminUserName, string adminPassword, string day, string hour)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("auto_install", enabled ? "enable" : "disable");
            parameters.Add("auto_install_day", day);
            parameters.Add("auto_install_hour", hour);

            string methodWithParams = string.Format("firmware_update_configuration?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
            FirmwareUpdateStatus result = _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateStatus)) as FirmwareUpdateStatus;
            if (result == null || !IsSuccess(result.Status))
            {
                throw new Exception(string.Format("Set auto firmware update to {0} - failed", enabled.ToString()));
            }
        }

        /// <summary>
        /// GET device returns DeviceInfo. RemoteAccess must read "true" for a true result, and a
        /// null reply gives false.
        /// </summary>
        public bool IsRemoteAccessEnabled()
        {
            string method = "device";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            DeviceInfo result = _httpHelper.GetResponseObject(request, typeof(DeviceInfo)) as DeviceInfo;
            return result != null && IsTrue(result.RemoteAccess);
        }

        /// <summary>
        /// Enabling is skipped when the device already reports remote access on; disabling always
        /// sends the request. allow becomes "true" or "false" through bool.ToString().ToLower(). A
        /// missing reply or a status other than "success" throws.
        /// </summary>
        public void SetRemoteAccess(bool allow)
        {
            if (allow && IsRemoteAccessEnabled())
            {
                return;
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("remote_access", allow.ToString().ToLower());

            string methodWithParams = string.Format("device?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
            DeviceStatus result = _httpHelper.GetResponseObject(request, typeof(DeviceStatus)) as DeviceStatus;

            if (result == null || !IsSuccess(result.Status))
            {
                throw new Exception(string.Format("Set remote access to {0} - failed", allow));
            }
        }

        /// <summary>
        /// Obtains a device user with a DAC from POST device_user?format=json, parsed as JSON. The
        /// EULA and remote-access calls run first only when the base URI's host is not a DNS name,
        /// such as an IPv4 or IPv6 literal; with a host name they are skipped. Returns null when
        /// the reply or its DeviceUserDAC part is missing.
        /// </summary>
        public DeviceUserDAC GetDAC()
        {
            DeviceUserDAC dac = null;

            if (URLToUseV1.HostNameType != UriHostNameType.Dns)
            {
                AcceptEULA();
                SetRemoteAccess(true); // Must have this to get a working DAC
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");

            string methodWithParams = string.Format("device_user?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
            DeviceUserDACRoot result = _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserDACRoot)) as DeviceUserDACRoot;

            if (result != null && result.DeviceUserDAC != null)
            {
                dac = result.DeviceUserDAC;
            }

            return dac;
        }

        /// <summary>
        /// Updates the configured device user's type, name and application with PUT
        /// device_user/{DeviceUserID}. _authParams is placed in the query directly, so the later
        /// GetAuthParams call finds it already present and adds nothing.
        /// </summary>
        public void SetDeviceUser(uint type, string name, string application)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("type", type.ToString());
            parameters.Add("name", name);
            parameters.Add("application", application);

            string methodWithParams = string.Format("device_user/{0}?{1}&{2}", DeviceUserID, _authParams, _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
            _httpHelper.GetResponseObject(request);
        }

        /// <summary>
        /// DELETE device_user/{DeviceUserID}, which removes the device user this client is
        /// configured with. The reply is read but not checked.
        /// </summary>
        public void DeleteDeviceUser()
        {
            string methodWithParams = string.Format("device_user/{0}", DeviceUserID);
            methodWithParams = GetAuthParams(methodWithParams);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "DELETE", true);
            _httpHelper.GetResponseObject(request);
        }

        /// <summary>
        /// Creates a device user for an email address. Passing true to GetAuthParams forces the
        /// credentials into the query even when cookies are in use. sender is added only for a
        /// non-empty fullName, while user_id is sent even when empty. The result comes from
        /// GetResponseForCreateWD2goDeviceUser, which subclasses can override.
        /// </summary>
        public virtual CreateRemoteUserAccountResult CreateWD2goDeviceUser(string email, string userID = "", string fullName = "")
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("email", email);
            parameters.Add("user_id", userID);
            if (!string.IsNullOrEmpty(fullName))
            {
                parameters.Add("sender", fullName);
            }

            string methodWithParams = string.Format("device_user?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
            return GetResponseForCreateWD2goDeviceUser(request);
        }

        /// <summary>
        /// Sends owner and a Base64 pw in a GET query and maps the reply to DeviceDescription. A
        /// null password becomes an empty string before encoding, which gives an empty pw.
        /// </summary>
        public DeviceDescription GetDeviceDescription(string userName, string password)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            parameters.Add("owner", userName);
            string pw = GetString(password);
            parameters.Add("pw", EncodeToBase64(pw));

            string methodWithParams = string.Format("device_description?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);
            return _httpHelper.GetResponseObject(request, typeof(DeviceDescription)) as DeviceDescription;
        }

        /// <summary>
        /// Gets its PUT from the protected builder GetRenameHostnameRequest, which subclasses can
        /// also call. The reply is not inspected here.
        /// </summary>
        public virtual void RenameHostname(string userName, string password, string newName, string newDescription)
        {
            HttpWebRequest request = GetRenameHostnameRequest(userName, password, newName, newDescription);
            _httpHelper.GetResponseObject(request);
        }

        /// <summary>
        /// The registered element counts as true when it reads either "yes" or "true". A missing
        /// node or document gives false.
        /// </summary>
        public bool IsDeviceRegistered()
        {
            bool registered = false;
            string methodWithParams = "device_registration";
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                XmlNode registeredNode = doc.SelectSingleNode("/device_registration/registered");

                if (registeredNode != null)
                {
                    string regStatus = registeredNode.InnerText;
                    registered = IsYes(regStatus) || IsTrue(regStatus);
                }
            }

            return registered;
        }

        /// <summary>
        /// Expects at least six values in this order: country, language, first name, last name,
        /// email, option. Entries past the sixth are ignored, and fewer than six throw
        /// ArgumentException. A normal reply is parsed and discarded.
        /// </summary>
        public void RegisterDevice(List<string> parameters)
        {
            if (parameters.Count < 6)
            {
                throw new ArgumentException("Need 6 parameters");
            }

            Dictionary<string, string> parameters_ = new Dictionary<string, string>();
            parameters_.Add("country", parameters[0]);
            parameters_.Add("lang", parameters[1]);
            parameters_.Add("first", parameters[2]);
            parameters_.Add("last", parameters[3]);
            parameters_.Add("email", parameters[4]);
            parameters_.Add("option", parameters[5]);

            string methodWithParams = string.Format("device_registration?{0}", _httpHelper.GetParameters(parameters_));
            methodWithParams = GetAuthParams(methodWithParams);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);

            // doc is only filled inside the catch, from the error body of a failed request.
            XmlDocument doc = null;

            try
            {
                _httpHelper.GetResponseXmlDocument(request);
            }
            catch (Exception ex)
            {
                string response;
                HttpStatusCode statusCode;
                // On failure the error body is pulled from the exception. An XML body whose
                // error_message mentions "Device already registered" counts as success and the
                // method returns. Any other XML body becomes a new Exception naming
                // LastHttpStatusCode, and a non-XML body rethrows the original exception.
                _httpHelper.GetWebExceptionResponse(ex, out response, out statusCode);
                if (response.StartsWith("<"))
                {
                    doc = new XmlDocument();
                    doc.LoadXml(response);
                }

                if (doc != null)
                {
                    XmlNode result = doc.SelectSingleNode("/device_registration/error_message");
                    if (result != null && result.InnerText.Contains("Device already registered"))
                    {
                        return;
                    }
                    throw new Exception("Registration failed, HTTP status = " + LastHttpStatusCode.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// Logs in with a local username and password, sent as trimmed query values on the v1
        /// local_login resource without GetAuthParams. A failure or a status other than "success"
        /// throws a bare Exception, leaving the stored credentials and LoginSuccess as they were.
        /// Only after a successful reply are the trimmed values stored and LoginSuccess set.
        /// </summary>
        public void LocalLogin(string userName, string password, TextWriter metrics = null)
        {
            string username = GetString(userName);
            string pw = GetString(password);

            Dictionary<string, string> parameters_ = new Dictionary<string, string>();
            parameters_.Add("username", username);
            parameters_.Add("password", pw);

            string method = string.Format("local_login?{0}", _httpHelper.GetParameters(parameters_));
            // During re-configuration this connects to the old IP, which will sometimes time out
            int savedTimeout = Timeout;
            // The 20000 ms limit applies to this one request. The finally block restores the
            // caller's value even when the request throws.
            Timeout = 20000;
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);

            // The stopwatch exists only when metrics is given, matching the null check in the
            // finally block. The finally writes one line "elapsed -> (status) uri" and flushes,
            // whether the call succeeded or threw. The same pattern recurs in the file, directory
            // and range methods below.
            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                LocalLogin result = _httpHelper.GetResponseObject(request, typeof(LocalLogin)) as LocalLogin;

                if (result == null || !IsSuccess(result.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                Timeout = savedTimeout;

                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }

            LocalUsername = username;
            LocalPassword = pw;
            LoginSuccess = true;
        }

        /// <summary>
        /// LocalLogin(TextWriter), RemoteLogin and Login(TextWriter) behave identically. Each runs
        /// Login against URLToUseV1 with the device-user credentials and returns the user id.
        /// </summary>
        public string LocalLogin(TextWriter metrics = null)
        {
            return Login(URLToUseV1, metrics);
        }

        public string RemoteLogin(TextWriter metrics = null)
        {
            return Login(URLToUseV1, metrics);
        }

        public string Login(TextWriter metrics = null)
        {
            return Login(URLToUseV1, metrics);
        }

        public string Login(Uri url, TextWriter metrics = null)
        {
            string userId = string.Empty;

            Uri loginUrl = url.ToString().Contains(API_VERSION_1_0) ? url : new Uri(url, API_VERSION_1_0);

            string method = "login";
            method = GetAuthParams(method, true);

            // Done for symmetry with LocalLogin
            int savedTimeout = Timeout;
            Timeout = 20000;

            HttpWebRequest request = _httpHelper.GetRequest(loginUrl, method, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Login result = _httpHelper.GetResponseObject(request, typeof(Login)) as Login;

                if (result != null && IsSuccess(result.Status))
                {
                    userId = result.UserId;
                    LoginSuccess = true;
                }

                return userId;
            }
            catch (Exception ex)
            {
                ActionLogError.Invoke(ex.Message, "Login", false);
                throw;
            }
            finally
            {
                Timeout = savedTimeout;

                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Returns at once unless LoginSuccess is set, so repeated calls, and Dispose after Logout,
        /// send nothing. The request carries forced credentials. A non-success reply is reported
        /// through ActionLogError and thrown; the stored local credentials and LoginSuccess stay
        /// set in that case. They are cleared only after a successful reply.
        /// </summary>
        public void Logout(TextWriter metrics = null)
        {
            if (!LoginSuccess)
            {
                return;
            }

            string method = "logout";
            method = GetAuthParams(method, true);

            // Logout is asynchronous on the device and the HTTP connection gets recycled
            int savedTimeout = Timeout;
            Timeout = 20000;

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);

            Stopwatch stopwatch = null;

            try
            {
                try
                {
                    if (metrics != null)
                    {
                        stopwatch = new Stopwatch();
                        stopwatch.Start();
                    }

                    Logout result = _httpHelper.GetResponseObject(request, typeof(Logout)) as Logout;
                    if (result == null || !IsSuccess(result.Status))
                    {
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    ActionLogError.Invoke(ex.Message, "Login", false);
                    throw;
                }
            }
            finally
            {
                Timeout = savedTimeout;

                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }

            LocalUsername = string.Empty;
            LocalPassword = string.Empty;
            LoginSuccess = false;
        }

        /// <summary>
        /// Sets a file's modification time with PUT file/{path}?mtime=…. SetPath trims the edge
        /// slashes and the path is then escaped as one data string, so inner slashes become %2F.
        /// Unlike the move and copy calls, a missing reply also throws here, because the method
        /// must return the MTime the device reports back.
        /// </summary>
        public uint UpdateFileModifiedTime(string path, uint modifiedTime, TextWriter metrics = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("mtime", modifiedTime.ToString());
            path = SetPath(path);
            string methodWithParams = string.Format("file/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                FileMTime responseObject = _httpHelper.GetResponseObject(request, typeof(FileMTime)) as FileMTime;
                if (responseObject == null || !IsSuccess(responseObject.Status))
                {
                    throw new Exception();
                }
                return responseObject.MTime;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Overwriting move: forwards with overwrite set to true.
        /// </summary>
        public void MoveFile(string existingFile, string newFile, TextWriter metrics = null, uint modifiedTime = 0u)
        {
            MoveFile(existingFile, newFile, true, metrics, modifiedTime);
        }

        /// <summary>
        /// Moves or renames a file with PUT file/{old}?new_path=…&amp;overwrite=…. mtime is added
        /// only when modifiedTime is non-zero, so 0 means the device keeps its own time. new_path
        /// is passed as given, without SetPath. A reply whose status is not "success" throws, while
        /// a null reply is not treated as a failure.
        /// </summary>
        public void MoveFile(string existingFile, string newFile, bool overwrite, TextWriter metrics = null, uint modifiedTime = 0u)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("new_path", newFile);
            parameters.Add("overwrite", overwrite.ToString().ToLower());

            if (modifiedTime != 0u)
            {
                parameters.Add("mtime", modifiedTime.ToString());
            }

            existingFile = SetPath(existingFile);
            string methodWithParams = string.Format("file/{0}?{1}", Uri.EscapeDataString(existingFile), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                FileMTime response = _httpHelper.GetResponseObject(request, typeof(FileMTime)) as FileMTime;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Overwriting copy: forwards with overwrite set to true.
        /// </summary>
        public void CopyFile(string existingFile, string newFile, TextWriter metrics = null)
        {
            CopyFile(existingFile, newFile, true, metrics);
        }

        /// <summary>
        /// Uses the same resource as MoveFile with copy=true, and has no mtime option. Only a
        /// non-null reply with a non-success status throws.
        /// </summary>
        public void CopyFile(string existingFile, string newFile, bool overwrite, TextWriter metrics = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("new_path", newFile);
            parameters.Add("copy", RESULT_STATUS_TRUE);
            parameters.Add("overwrite", overwrite.ToString().ToLower());
            existingFile = SetPath(existingFile);
            string methodWithParams = string.Format("file/{0}?{1}", Uri.EscapeDataString(existingFile), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                FileMTime response = _httpHelper.GetResponseObject(request, typeof(FileMTime)) as FileMTime;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// DELETE file/{path}, with NotFound in the status list passed to GetResponseObject. A null
        /// reply passes; only a reply whose status is not "success" throws.
        /// </summary>
        public void DeleteFile(string path, TextWriter metrics = null)
        {
            path = SetPath(path);
            string methodWithParams = string.Format("file/{0}", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "DELETE", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                FileMTime response = _httpHelper.GetResponseObject(request, typeof(FileMTime), new HttpStatusCode[] { HttpStatusCode.NotFound }) as FileMTime;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// POST dir/{path} creates one directory. Forbidden is in the status list handed to
        /// GetResponseObject, and a null reply is not a failure. EnsureDirectoryExists calls this
        /// to create a file's parent directory.
        /// </summary>
        public void CreateDirectory(string path, TextWriter metrics = null)
        {
            path = SetPath(path);
            string methodWithParams = string.Format("dir/{0}", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Dir response = _httpHelper.GetResponseObject(request, typeof(Dir), new HttpStatusCode[] { HttpStatusCode.Forbidden }) as Dir;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Overwriting move of a directory tree: forwards with overwrite set to true.
        /// </summary>
        public void MoveDirectory(string oldPath, string newPath, TextWriter metrics = null, uint modifiedTime = 0u)
        {
            MoveDirectory(oldPath, newPath, true, metrics, modifiedTime);
        }

        /// <summary>
        /// Directory move that sends recursive=true on every call. Otherwise the parameters follow
        /// MoveFile, including mtime only when it is non-zero.
        /// </summary>
        public void MoveDirectory(string oldPath, string newPath, bool overwrite, TextWriter metrics = null, uint modifiedTime = 0u)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("new_path", newPath);
            parameters.Add("overwrite", overwrite.ToString().ToLower());
            parameters.Add("recursive", RESULT_STATUS_TRUE);

            if (modifiedTime != 0u)
            {
                parameters.Add("mtime", modifiedTime.ToString());
            }

            oldPath = SetPath(oldPath);

            string methodWithParams = string.Format("dir/{0}?{1}", Uri.EscapeDataString(oldPath), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Dir response = _httpHelper.GetResponseObject(request, typeof(Dir)) as Dir;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Overwriting recursive copy: forwards with overwrite set to true.
        /// </summary>
        public void CopyDirectory(string oldPath, string newPath, TextWriter metrics = null)
        {
            CopyDirectory(oldPath, newPath, true, metrics);
        }

        /// <summary>
        /// Recursive directory copy: copy, recursive and overwrite are sent alongside new_path on
        /// PUT dir/{old}. A non-null reply with a non-success status throws.
        /// </summary>
        public void CopyDirectory(string oldPath, string newPath, bool overwrite, TextWriter metrics = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("new_path", newPath);
            parameters.Add("copy", RESULT_STATUS_TRUE);
            parameters.Add("recursive", RESULT_STATUS_TRUE);
            parameters.Add("overwrite", overwrite.ToString().ToLower());

            oldPath = SetPath(oldPath);

            string methodWithParams = string.Format("dir/{0}?{1}", Uri.EscapeDataString(oldPath), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Dir response = _httpHelper.GetResponseObject(request, typeof(Dir)) as Dir;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Deletes a directory and its contents, with recursive=true in the URL. NotFound is in the
        /// status list passed on, and a null reply does not throw.
        /// </summary>
        public void DeleteDirectory(string path, TextWriter metrics = null)
        {
            path = SetPath(path);
            string methodWithParams = string.Format("dir/{0}?recursive=true", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "DELETE", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Dir response = _httpHelper.GetResponseObject(request, typeof(Dir), new HttpStatusCode[] { HttpStatusCode.NotFound }) as Dir;
                if (response != null && !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// PUT dir/{path}?mtime=… and returns the MTime echoed in the Dir reply. A missing reply or
        /// a non-success status throws, because there would be no value to return.
        /// </summary>
        public uint UpdateDirectoryModifiedTime(string path, uint modifiedTime, TextWriter metrics = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("mtime", modifiedTime.ToString());
            path = SetPath(path);
            string methodWithParams = string.Format("dir/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                Dir response = _httpHelper.GetResponseObject(request, typeof(Dir)) as Dir;
                if (response == null || !IsSuccess(response.Status))
                {
                    throw new Exception();
                }
                return response.MTime;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Lists a directory, adding include_hidden=true only when requested. Each entry is added
        /// to the DirListing on its own; an entry that DirListing.Add rejects is logged through
        /// ActionLogString and skipped, so the result may hold fewer entries than the reply.
        /// Returns null when no entries object comes back. NotFound and the text "dir exception"
        /// are passed to GetResponseObject.
        /// </summary>
        public DirListing GetDirListing(string path, bool includeHidden = false, TextWriter metrics = null)
        {
            DirListing dirListing = null;
            path = SetPath(path);
            string methodWithParams = string.Empty;
            if (includeHidden)
            {
                methodWithParams = string.Format("dir/{0}?include_hidden=true", Uri.EscapeDataString(path));
            }
            else
            {
                methodWithParams = string.Format("dir/{0}", Uri.EscapeDataString(path));
            }

            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                DirComponentEntries entries = _httpHelper.GetResponseObject(request, typeof(DirComponentEntries), new HttpStatusCode[] { HttpStatusCode.NotFound }, "dir exception") as DirComponentEntries;

                if (entries != null)
                {
                    dirListing = new DirListing();

                    foreach (DirComponentEntry entry in entries)
                    {
                        try
                        {
                            dirListing.Add(entry);
                        }
                        catch (Exception ex)
                        {
                            string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                            ActionLogString.Invoke("DirListing.Add(DirComponentEntry) exception - " + ex.Message, location, false);
                        }
                    }
                }

                return dirListing;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Requests one directory's own entry with single_dir=true. A MetaDirectoryInfo is built
        /// from the first entry that converts without throwing; entries whose conversion throws are
        /// logged and the loop tries the next. Returns null when there are no entries or none
        /// convert.
        /// </summary>
        public MetaDirectoryInfo GetDirInfo(string path, TextWriter metrics = null)
        {
            MetaDirectoryInfo dirInfo = null;
            path = SetPath(path);
            string methodWithParams = string.Format("dir/{0}?single_dir=true", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                DirInfoEntries entries = _httpHelper.GetResponseObject(request, typeof(DirInfoEntries), new HttpStatusCode[] { HttpStatusCode.NotFound }) as DirInfoEntries;

                if (entries != null)
                {
                    foreach (DirInfoEntry entry in entries)
                    {
                        try
                        {
                            dirInfo = new MetaDirectoryInfo(entry);
                            break;
                        }
                        catch (Exception ex)
                        {
                            string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                            ActionLogString.Invoke("new MetaDirectoryInfo(DirInfoEntry) exception - " + ex.Message, location, false);
                        }
                    }
                }

                return dirInfo;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Same request and conversion as GetDirInfo, but no status-code list is passed to
        /// GetResponseObject. A NotFound reply therefore goes through HttpHelper's handling for
        /// calls without such a list.
        /// </summary>
        public MetaDirectoryInfo GetDirInfoWant404(string path, TextWriter metrics = null)
        {
            MetaDirectoryInfo dirInfo = null;
            path = SetPath(path);
            string methodWithParams = string.Format("dir/{0}?single_dir=true", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                DirInfoEntries entries = _httpHelper.GetResponseObject(request, typeof(DirInfoEntries)) as DirInfoEntries;

                if (entries != null)
                {
                    foreach (DirInfoEntry entry in entries)
                    {
                        try
                        {
                            dirInfo = new MetaDirectoryInfo(entry);
                            break;
                        }
                        catch (Exception ex)
                        {
                            string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                            ActionLogString.Invoke("new MetaDirectoryInfo(DirInfoEntry) exception - " + ex.Message, location, false);
                        }
                    }
                }

                return dirInfo;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Convenience overload: recursive is false and startTime is 0, so dirOnly alone decides
        /// whether single_dir is sent.
        /// </summary>
        public MetaDbInfo GetInfo(string path, bool dirOnly, TextWriter metrics = null)
        {
            return GetInfo(path, dirOnly, false, 0u, metrics);
        }

        /// <summary>
        /// Fetches metadata as JSON from metadb_info/{path}. The branches are exclusive:
        /// recursive=true sends recursive and start_time and ignores dirOnly. Otherwise dirOnly
        /// sends single_dir=true with recursive=false, and with both false neither is sent.
        /// ORION_DEBUG=1 is added while the static IsLogging is on. With the defaults (dirOnly
        /// false, recursive true, startTime 0) the query carries recursive=true, start_time=0 and
        /// format=json before the credentials.
        /// </summary>
        public MetaDbInfo GetInfo(string path, bool dirOnly = false, bool recursive = true, uint startTime = 0u, TextWriter metrics = null)
        {
            MetaDbInfo info = null;
            path = SetPath(path);
            string methodWithParams = string.Empty;
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            if (recursive)
            {
                parameters.Add("recursive", recursive.ToString().ToLower());
                parameters.Add("start_time", startTime.ToString());
            }
            else if (dirOnly)
            {
                parameters.Add("single_dir", RESULT_STATUS_TRUE);
                parameters.Add("recursive", "false");
            }

            if (IsLogging)
            {
                parameters.Add("ORION_DEBUG", "1");
            }

            parameters.Add("format", "json");

            methodWithParams = string.Format("metadb_info/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                try
                {
                    if (metrics != null)
                    {
                        stopwatch = new Stopwatch();
                        stopwatch.Start();
                    }

                    info = GetInfo(request);
                }
                catch (Exception ex)
                {
                    string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                    ActionLogString.Invoke("metadb_info exception - " + ex.Message, location, false);
                    throw;
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }

            return info;
        }

        /// <summary>
        /// Paged variant: context carries offsets and page sizes between calls, and GetInfoContext
        /// updates it in place. A zero FileRowCount sends files=false instead of a file window, and
        /// a zero DirectoryRowCount sends dirs=false. start_time is sent on every page. Repeating
        /// the call while context.MoreMetaDbInfo is true walks through the pages, because each call
        /// moves the offsets forward by the rows returned.
        /// </summary>
        public MetaDbInfo GetInfo(string path, ref MetaDbInfoContext context, uint startTime = 0u, TextWriter metrics = null)
        {
            MetaDbInfo info = null;
            path = SetPath(path);
            string methodWithParams = string.Empty;
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            parameters.Add("start_time", startTime.ToString());
            parameters.Add("format", "json");
            if (context.FileRowCount == 0)
            {
                parameters.Add("files", "false");
            }
            else
            {
                parameters.Add("file_row_offset", context.FileRowOffset.ToString());
                parameters.Add("file_row_count", context.FileRowCount.ToString());
            }

            if (context.DirectoryRowCount == 0)
            {
                parameters.Add("dirs", "false");
            }
            else
            {
                parameters.Add("dir_row_offset", context.DirectoryRowOffset.ToString());
                parameters.Add("dir_row_count", context.DirectoryRowCount.ToString());
            }

            methodWithParams = string.Format("metadb_info/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                try
                {
                    if (metrics != null)
                    {
                        stopwatch = new Stopwatch();
                        stopwatch.Start();
                    }

                    info = GetInfo(request);
                    GetInfoContext(info, ref context);
                }
                catch (Exception ex)
                {
                    string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                    ActionLogString.Invoke("metadb_info exception - " + ex.Message, location, false);
                    throw;
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }

            return info;
        }

        /// <summary>
        /// Parses a metadb_info JSON reply and normalises it. When the reply is missing, an empty
        /// MetaDbInfo is returned and LastPollTime is left unchanged. A negative GeneratedTime
        /// becomes 0 before the cast to uint, so -1 gives 0 rather than 4294967295. A missing
        /// LastDbUpdateTime copies GeneratedTime, and a missing or negative LastPurgeTime becomes
        /// 0. Null Files and Directories become empty arrays, so callers can read Length without a
        /// null check.
        /// </summary>
        protected virtual MetaDbInfo GetInfo(HttpWebRequest request)
        {
            MetaDbInfo info = new MetaDbInfo();
            MetaDbInfoRoot infoRoot = _httpHelper.GetResponseJsonObject(request, typeof(MetaDbInfoRoot)) as MetaDbInfoRoot;

            if (infoRoot != null)
            {
                info = infoRoot.Info;

                if (info.GeneratedTime < 0)
                {
                    info.GeneratedTime = 0;
                }

                if (!info.LastDbUpdateTime.HasValue)
                {
                    info.LastDbUpdateTime = info.GeneratedTime;
                }

                if (!info.LastPurgeTime.HasValue || info.LastPurgeTime.Value < 0)
                {
                    info.LastPurgeTime = 0;
                }

                LastPollTime = (uint)info.GeneratedTime;

                if (info.Files == null)
                {
                    info.Files = new MetaDbInfoFile[0];
                }

                if (info.Directories == null)
                {
                    info.Directories = new MetaDbInfoDir[0];
                }
            }

            return info;
        }

        /// <summary>
        /// Advances a paging context after a page arrives. LastDbUpdateTime is captured only on the
        /// first page, so later pages keep that value. Offsets grow by the rows fetched, and a full
        /// page means more may follow. Example: FileRowCount 100 with 100 files fetched moves
        /// FileRowOffset by 100 and sets MoreMetaDbInfo; 40 files and 0 directories clears it. Zero
        /// rows never signal more.
        /// </summary>
        protected void GetInfoContext(MetaDbInfo info, ref MetaDbInfoContext context)
        {
            if (!context.LastDbUpdateTime.HasValue)
            {
                context.LastDbUpdateTime = info.LastDbUpdateTime;
            }

            int numFilesFetched = info.Files != null ? info.Files.Length : 0;
            int numDirsFetched = info.Directories != null ? info.Directories.Length : 0;

            context.FileRowOffset += numFilesFetched;
            context.DirectoryRowOffset += numDirsFetched;

            bool moreFiles = numFilesFetched != 0 && numFilesFetched >= context.FileRowCount;
            bool moreDirs = numDirsFetched != 0 && numDirsFetched >= context.DirectoryRowCount;

            context.MoreMetaDbInfo = moreFiles || moreDirs;
        }

        /// <summary>
        /// GET file/{path}, returning the device's file record or null when the reply does not map
        /// to OrionFileInfo. NotFound is in the status list passed on.
        /// </summary>
        public OrionFileInfo GetOrionFileInfo(string path, TextWriter metrics = null)
        {
            path = SetPath(path);
            string methodWithParams = string.Format("file/{0}", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                return _httpHelper.GetResponseObject(request, typeof(OrionFileInfo), new HttpStatusCode[] { HttpStatusCode.NotFound }) as OrionFileInfo;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Wraps GetOrionFileInfo's record in a MetaFileInfo, passing null through.
        /// </summary>
        public MetaFileInfo GetFileInfo(string path, TextWriter metrics = null)
        {
            MetaFileInfo fileInfo = null;
            OrionFileInfo info = GetOrionFileInfo(path, metrics);
            if (info != null)
            {
                fileInfo = new MetaFileInfo(info);
            }
            return fileInfo;
        }

        /// <summary>
        /// Same request as GetOrionFileInfo, but without the status-code list.
        /// </summary>
        public OrionFileInfo GetOrionFileInfoWant404(string path, TextWriter metrics = null)
        {
            path = SetPath(path);
            string methodWithParams = string.Format("file/{0}", Uri.EscapeDataString(path));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                return _httpHelper.GetResponseObject(request, typeof(OrionFileInfo)) as OrionFileInfo;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// MetaFileInfo wrapper over the Want404 lookup, passing null through.
        /// </summary>
        public MetaFileInfo GetFileInfoWant404(string path, TextWriter metrics = null)
        {
            MetaFileInfo fileInfo = null;
            OrionFileInfo info = GetOrionFileInfoWant404(path, metrics);
            if (info != null)
            {
                fileInfo = new MetaFileInfo(info);
            }
            return fileInfo;
        }

        /// <summary>
        /// Builds a signed link to a file or folder that goes through device_redirect on the server
        /// named by OrionCentralServer. sourcePath is appended right after file_contents or
        /// dir_contents, so it needs its own leading '/': "/Public/a.jpg" gives
        /// file_contents/Public/a.jpg?…. The signature is the SHA-256 hex of the auth code plus
        /// "/api/1.0/rest/" plus the method, appended as request_auth_code. Thumbnail requests add
        /// tn_type before signing, so the hash covers it.
        /// </summary>
        public string GetDownloadURL(string sourcePath, bool isFolder, bool thumbnail, string serverUrl = null, string brand = null)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("rest_method", "GET");
            parameters.Add("device_user_id", DeviceUserID);
            string thumbnailUri = thumbnail ? "&tn_type=tn96s1" : string.Empty;

            string method = string.Format("{0}{1}?{2}", isFolder ? "dir_contents" : "file_contents", sourcePath, _httpHelper.GetParameters(parameters)) + thumbnailUri;

            string headerData = string.Format("{0}{1}{2}", DeviceUserAuthCode, API_VERSION_1_0, method);

            string sigData = ComputeHash(headerData);

            string uriData = string.Format("{0}{1}&request_auth_code={2}", API_VERSION_1_0, method, sigData);
            // The signed device path is escaped as one data string, so its own '?', '&' and '/'
            // travel as a single device_uri value.
            uriData = Uri.EscapeDataString(uriData);
            OrionCentralServer server = new OrionCentralServer(serverUrl, null);

            // The result is an https URL on the 1.0 API path of the host that OrionCentralServer
            // reports for serverUrl.
            string sigUri = string.Format("https://{0}{1}device_redirect?device_user_id={2}&device_uri={3}", server.OrionServer, API_VERSION_1_0, DeviceUserID, uriData);
            string brandUri = string.IsNullOrEmpty(brand) ? string.Empty : "&brand=" + brand;
            // EscapeUriString escapes the '%' of existing sequences again as %25 and leaves '#'
            // alone. Replacing '#' with %23 and then %25 with '%' leaves device_uri escaped
            // exactly once: a '/' becomes %2F, then %252F, and is restored to %2F. The brand
            // parameter is appended after this clean-up.
            string redirect = Uri.EscapeUriString(sigUri).Replace("#", "%23");

            redirect = redirect.Replace("%25", "%") + brandUri;
            return redirect;
        }

        /// <summary>
        /// Creates a local user. Both values go through EscapeQueryValue, and the verb travels as
        /// rest_method=POST in the query while the HTTP method is GetRequest's choice for null.
        /// Exceptions do not reach the caller: Forbidden with a body containing "already exists"
        /// maps to FailedBecauseUsernameAlreadyExists, and anything else maps to
        /// FailedBecauseUnknownError. The status and body are logged through LogError.
        /// </summary>
        public CreateOrRenameUserResult CreateUser(string userName, string fullName)
        {
            CreateOrRenameUserResult result = CreateOrRenameUserResult.FailedBecauseUnknownError;

            try
            {
                string method = "users?" + string.Format("username={0}&fullname={1}&rest_method=POST", EscapeQueryValue(userName), EscapeQueryValue(fullName));
                method = GetAuthParams(method);
                HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
                _httpHelper.GetResponseString(request, null, null, false, false);
                result = CreateOrRenameUserResult.Successful;
            }
            catch (Exception ex)
            {
                HttpStatusCode statusCode;
                string response;
                _httpHelper.GetWebExceptionResponse(ex, out response, out statusCode);

                if (statusCode == HttpStatusCode.Forbidden && response.Contains("already exists"))
                {
                    result = CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists;
                }
                else
                {
                    result = CreateOrRenameUserResult.FailedBecauseUnknownError;
                }

                string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                LogError("HTTP status = " + statusCode + ", response = " + response.ToString(), location, false);
            }

            return result;
        }

        /// <summary>
        /// Renames a user or changes the full name with PUT users/{current}. username is sent only
        /// when newUsername is non-empty, and fullname every time. Errors map as in CreateUser,
        /// except that a duplicate name is recognised on BadRequest instead of Forbidden.
        /// </summary>
        public CreateOrRenameUserResult UpdateUser(string currentUsername, string newUsername, string newFullName)
        {
            CreateOrRenameUserResult result = CreateOrRenameUserResult.FailedBecauseUnknownError;

            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(newUsername))
                {
                    parameters.Add("username", newUsername);
                }
                parameters.Add("fullname", newFullName);

                string methodWithParams = string.Format("users/{0}?{1}", EscapeQueryValue(currentUsername), _httpHelper.GetParameters(parameters));
                methodWithParams = GetAuthParams(methodWithParams);
                HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
                _httpHelper.GetResponse(request, false, false);
                result = CreateOrRenameUserResult.Successful;
            }
            catch (Exception ex)
            {
                HttpStatusCode statusCode;
                string response;

                _httpHelper.GetWebExceptionResponse(ex, out response, out statusCode);
                if (statusCode == HttpStatusCode.BadRequest && response.Contains("already exists"))
                {
                    result = CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists;
                }
                else
                {
                    result = CreateOrRenameUserResult.FailedBecauseUnknownError;
                }

                string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                LogError("HTTP status = " + statusCode + ", response = " + response.ToString(), location, false);
            }

            return result;
        }

        /// <summary>
        /// Returns the share_names list as an array.
        /// </summary>
        public ShareNamesShare[] GetShareNames()
        {
            string method = "share_names";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            ShareNames shares = _httpHelper.GetResponseObject(request, typeof(ShareNames)) as ShareNames;
            return shares.ToArray();
        }

        /// <summary>
        /// Lists shares as JSON with show_all=false. Returns null when the reply or its Shares
        /// wrapper is missing.
        /// </summary>
        public Share[] GetShares()
        {
            Share[] shareList = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("show_all", "false");
            parameters.Add("format", "json");

            string methodWithParams = string.Format("shares?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);
            SharesRoot result = _httpHelper.GetResponseJsonObject(request, typeof(SharesRoot)) as SharesRoot;

            if (result != null && result.Shares != null)
            {
                shareList = result.Shares.shares;
            }

            return shareList;
        }

        /// <summary>
        /// Looks up one share by name with forced credentials; the name goes into the path
        /// unescaped. Errors are logged through ActionLogString and swallowed, so a missing share
        /// and a failed request both return null. CreateShare relies on that null to decide whether
        /// to create the share.
        /// </summary>
        public Share GetShare(string shareName)
        {
            Share share = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");

            string methodWithParams = string.Format("shares/{0}?{1}", shareName, _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams, true);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            try
            {
                SharesRoot result = _httpHelper.GetResponseJsonObject(request, typeof(SharesRoot), new HttpStatusCode[] { HttpStatusCode.NotFound }) as SharesRoot;

                if (result != null && result.Shares != null && result.Shares.shares != null && result.Shares.shares.Length > 0)
                {
                    share = result.Shares.shares[0];
                }
            }
            catch (Exception ex)
            {
                string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                ActionLogString.Invoke(ex.Message, location, false);
            }

            return share;
        }

        /// <summary>
        /// Makes sure a share exists and the user can reach it remotely. Nothing is sent when
        /// ShareIsAccessible already holds. A share named exactly "Public" is made public whatever
        /// isPublic says. The share is POSTed only when GetShare returned null, with
        /// media_serving=none, remote_access only when requested and description only when given;
        /// Forbidden is in the status list for that POST.
        /// </summary>
        public void CreateShare(string shareName, string userName, bool isPublic = false, string description = null, string shareAccess = null, bool remoteAccess = true)
        {
            Share share = GetShare(shareName);
            bool accessible = ShareIsAccessible(share, shareName, userName);
            if (accessible)
            {
                return;
            }

            string publicAccess = "Public" == shareName ? RESULT_STATUS_TRUE : isPublic.ToString().ToLower();

            if (share == null)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(description))
                {
                    parameters.Add("description", description);
                }

                parameters.Add("public_access", publicAccess);

                if (remoteAccess)
                {
                    parameters.Add("remote_access", RESULT_STATUS_TRUE);
                }

                parameters.Add("media_serving", "none");

                string methodWithParams = string.Format("shares/{0}?{1}", Uri.EscapeDataString(shareName), _httpHelper.GetParameters(parameters));
                methodWithParams = GetAuthParams(methodWithParams, true);

                HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
                _httpHelper.GetResponseObject(request, typeof(SharesStatus), new HttpStatusCode[] { HttpStatusCode.Forbidden });
            }

            // Compares the string that was sent to the device: only "true" skips the per-user
            // grant. Other shares get the user looked up and granted shareAccess through
            // SetShareAccess, which defaults to RW.
            if (RESULT_STATUS_TRUE != publicAccess)
            {
                User user = GetUserInfo(userName);
                SetShareAccess(shareName, user.UserId, shareAccess);
            }
        }

        /// <summary>
        /// Creates a share locked to granted users, then asks the 2.1 hmac resource for a read-only
        /// token for user_id. Returns the /hmac/hmac text, or an empty string when no hmac document
        /// comes back. An empty status-code list is passed for the share POST.
        /// </summary>
        public string CreatePublicLinkShare(string shareName, string user_id)
        {
            string share_link = string.Empty;

            Dictionary<string, string> parameters = new Dictionary<string, string>();

            parameters.Add("public_access", "false");
            parameters.Add("samba_available", "false");
            parameters.Add("share_access_locked", RESULT_STATUS_TRUE);
            parameters.Add("grant_share_access", RESULT_STATUS_TRUE);
            parameters.Add("target_path", "");

            string methodWithParams = string.Format("shares/{0}?{1}", Uri.EscapeDataString(shareName), _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
            _httpHelper.GetResponseObject(request, typeof(SharesStatus), new HttpStatusCode[0]);

            methodWithParams = string.Format("hmac/{0}?device_user_id={1}&access=RO", Uri.EscapeDataString(shareName), user_id);
            methodWithParams = GetAuthParams(methodWithParams, true);

            request = _httpHelper.GetRequest(URLToUseV2, methodWithParams, "POST", true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                share_link = GetFieldData(doc, "/hmac/hmac");
            }

            return share_link;
        }

        /// <summary>
        /// PUTs a JSON body to the 2.1 links resource. CopyTo starts at the stream's current
        /// position, so the caller must rewind links first. The request stream is closed before the
        /// response is read.
        /// </summary>
        public void CreateLinks(MemoryStream links)
        {
            string methodWithParams = string.Format("links");
            methodWithParams = GetAuthParams(methodWithParams, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV2, methodWithParams, "PUT", true);
            request.ContentType = "application/json";
            using (Stream stream = request.GetRequestStream())
            {
                links.CopyTo(stream);
            }
            _httpHelper.GetResponseObject(request, typeof(LinksStatus), new HttpStatusCode[0]);
        }

        /// <summary>
        /// Deletes a share by name, inserted unescaped, with forced credentials. A non-null reply
        /// with a non-success status throws, and NotFound is in the status list.
        /// </summary>
        public void DeleteShare(string name)
        {
            string methodWithParams = string.Format("shares/{0}", name);
            methodWithParams = GetAuthParams(methodWithParams, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "DELETE", true);
            SharesStatus response = _httpHelper.GetResponseObject(request, typeof(SharesStatus), new HttpStatusCode[] { HttpStatusCode.NotFound }) as SharesStatus;
            if (response != null && !IsSuccess(response.Status))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Reads a share's access list as JSON. Returns null when the reply is missing; otherwise
        /// returns the ShareAccess part, which may itself be null.
        /// </summary>
        public ShareAccessList GetShareAccess(string shareName)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");

            string methodWithParams = string.Format("share_access/{0}?{1}", shareName, _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "GET", true);

            ShareAccessRoot result = _httpHelper.GetResponseJsonObject(request, typeof(ShareAccessRoot), new HttpStatusCode[] { HttpStatusCode.NotFound }) as ShareAccessRoot;

            if (result == null)
            {
                return null;
            }

            return result.ShareAccess;
        }

        /// <summary>
        /// Grants userID access to a share, defaulting to RW and upper-casing any given value. An
        /// existing entry matching by user id or user name that already has RW (in any case) ends
        /// the call with nothing sent, even when narrower access was asked. A matching entry with
        /// other access switches the request from POST (create) to PUT (update). A non-null reply
        /// whose status is not "success" throws; Forbidden is in the status list.
        /// </summary>
        public void SetShareAccess(string shareName, string userID, string access)
        {
            bool updateExisting = false;
            access = string.IsNullOrEmpty(access) ? "RW" : access.ToUpper();

            ShareAccessList acl = GetShareAccess(shareName);

            if (acl != null && acl.ShareAccesses != null)
            {
                foreach (ShareAccess shareAccess in acl.ShareAccesses)
                {
                    if (string.Equals(shareAccess.UserId, userID) || string.Equals(shareAccess.UserName, userID))
                    {
                        if (string.Equals(shareAccess.Access, "RW", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                        updateExisting = true;
                    }
                }
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("share_name", shareName);
            parameters.Add("user_id", userID);
            parameters.Add("access", access);
            string methodWithParams = string.Format("share_access?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams, true);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, updateExisting ? "PUT" : "POST", true);

            ShareAccessStatus result = _httpHelper.GetResponseObject(request, typeof(ShareAccessStatus), new HttpStatusCode[] { HttpStatusCode.Forbidden }) as ShareAccessStatus;
            if (result != null && !IsSuccess(result.Status))
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Reads the device ID from port_test under the 1.0 path of the given URL instead of the
        /// configured base URIs. No credentials are attached.
        /// </summary>
        public string GetDeviceID(Uri url)
        {
            Uri newUrl = new Uri(url, API_VERSION_1_0);
            string method = "port_test";
            HttpWebRequest request = _httpHelper.GetRequest(newUrl, method, null, true);
            PortTest result = _httpHelper.GetResponseObject(request, typeof(PortTest)) as PortTest;
            return result.DeviceId;
        }

        /// <summary>
        /// Downloads a byte range of a file into chunk and returns the number of bytes read. A
        /// Range header is added unless both range and count are 0, ending at range + count - 1 but
        /// never before range. So range 100 with count 50 asks for bytes 100-149, and range 100
        /// with count 0 asks for byte 100 alone. With both 0 the whole file is requested. A null
        /// response returns 0.
        /// </summary>
        public long GetRange(string path, long range, byte[] chunk, long count, TextWriter metrics = null)
        {
            long bytesRead = 0L;
            path = SetPath(path);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            string method = string.Format("file_contents/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            if (count > 0L || range > 0L)
            {
                request.AddRange("bytes", range, range + Math.Max(count - 1L, 0L));
            }

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                using (HttpWebResponse response = _httpHelper.GetResponse(request, new HttpStatusCode[] { HttpStatusCode.RequestedRangeNotSatisfiable, HttpStatusCode.InternalServerError }))
                {
                    if (response != null)
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Reads exactly ContentLength bytes into chunk from offset 0, so chunk
                            // must hold at least that many. A zero read before the end throws
                            // IOException rather than returning a short count. Replies without a
                            // positive ContentLength read nothing and return 0.
                            if (response.ContentLength > 0L)
                            {
                                int read = 0;
                                int offset = 0;
                                int remaining = (int)response.ContentLength;
                                do
                                {
                                    read = responseStream.Read(chunk, offset, remaining);
                                    if (read == 0)
                                    {
                                        throw new IOException("The connection closed before the announced content length was read.");
                                    }
                                    remaining -= read;
                                    bytesRead += read;
                                    offset += read;
                                } while (remaining > 0);
                            }
                        }
                    }
                }

                return bytesRead;
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        /// <summary>
        /// Uploads count bytes of chunk to the file at byte offset range, using the 2.1
        /// file_contents resource as PUT with rest_method=PUT and overwrite=True. http_range is
        /// sent only for a positive count, as "start-(start+count)": range 100 with count 50 gives
        /// 100-150. mtime is appended after the parameter string when it is non-zero.
        /// </summary>
        public void PutRange(string path, long range, byte[] chunk, int count, uint modifiedTime = 0u, TextWriter metrics = null)
        {
            path = SetPath(path);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");
            if (count > 0)
            {
                parameters.Add("http_range", string.Format("{0}-{1}", range, range + count));
            }
            parameters.Add("overwrite", bool.TrueString);
            parameters.Add("rest_method", "PUT");
            string method = string.Format("file_contents/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));
            if (modifiedTime != 0u)
            {
                method += string.Format("&mtime={0}", modifiedTime);
            }
            method = GetAuthParams(method);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV2, method, "PUT", true);

            Stopwatch stopwatch = null;

            try
            {
                if (metrics != null)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }

                // Buffering is off and ContentLength is set to count before the stream opens, so
                // exactly count bytes must be written.
                request.AllowWriteStreamBuffering = false;
                request.ContentType = "multipart/octet-stream";
                request.ContentLength = count;

                using (Stream writeStream = request.GetRequestStream())
                {
                    writeStream.Write(chunk, 0, count);
                }

                // The reply is JSON; only a present Info with a non-success status throws.
                FileContentsRoot response = _httpHelper.GetResponseJsonObject(request, typeof(FileContentsRoot)) as FileContentsRoot;
                if (response != null && response.Info != null && !IsSuccess(response.Info.Status))
                {
                    throw new Exception();
                }
            }
            finally
            {
                if (metrics != null)
                {
                    stopwatch.Stop();
                    metrics.WriteLine("{0} -> ({1}) {2} ", stopwatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
                    metrics.Flush();
                }
            }
        }

        public RaidConfiguration GetRaidConfiguration()
        {
            string method = "raid_configuration";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(RaidConfiguration)) as RaidConfiguration;
        }

        /// <summary>
        /// POSTs raid_configuration. raid_mode is sent only for values 0 through 5, so the default
        /// -1, or any value outside that range, sends the request without a mode. Returns true only
        /// when /raid_configuration/status reads "success".
        /// </summary>
        public bool SetRaidConfiguration(int raidMode = -1)
        {
            bool result = false;
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            if (raidMode > -1 && raidMode < 6)
            {
                parameters.Add("raid_mode", raidMode.ToString());
            }

            string methodWithParams = string.Format("raid_configuration?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "POST", true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                XmlNode statusNode = doc.SelectSingleNode("/raid_configuration/status");

                if (statusNode != null)
                {
                    result = IsSuccess(statusNode.InnerText);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds RaidDrivesStatus by hand from the XML. It reads the status texts, then each
        /// busy_drive_location/location value in document order, then the children of
        /// /raid_drives_status/drives. A partition_uuid child sets PartitionUuid, and each drive
        /// child becomes a Drive whose eight fields default to empty strings. Other child names are
        /// ignored, and the drives element must be present.
        /// </summary>
        public RaidDrivesStatus GetRaidDrivesStatus()
        {
            RaidDrivesStatus rdStatus = null;
            string method = "raid_drives_status";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                rdStatus = new RaidDrivesStatus();
                rdStatus.Status = GetFieldData(doc, "/raid_drives_status/status");
                rdStatus.StatusDescription = GetFieldData(doc, "/raid_drives_status/status_desc");
                rdStatus.BusyDriveLocation = new BusyDriveLocation();
                XmlNodeList locationNodes = doc.SelectNodes("/raid_drives_status/busy_drive_location/location");

                if (locationNodes != null && locationNodes.Count > 0)
                {
                    foreach (XmlNode locationNode in locationNodes)
                    {
                        string driveLocation = GetXMLNodeValue(locationNode);
                        rdStatus.BusyDriveLocation.Add(driveLocation);
                    }
                }

                rdStatus.Drives = new Drives();

                XmlNode drivesNode = doc.SelectSingleNode("/raid_drives_status/drives");

                foreach (XmlNode node in drivesNode.ChildNodes)
                {
                    if (node.Name == "partition_uuid")
                    {
                        rdStatus.PartitionUuid = GetXMLNodeValue(node);
                    }
                    else if (node.Name == "drive")
                    {
                        Drive drive = new Drive();
                        drive.Location = GetChildFieldData(node, "location");
                        drive.Model = GetChildFieldData(node, "model");
                        drive.SerialNumber = GetChildFieldData(node, "serial_number");
                        drive.DriveSize = GetChildFieldData(node, "drive_size");
                        drive.ValidDriveList = GetChildFieldData(node, "valid_drive_list");
                        drive.SmartStatus = GetChildFieldData(node, "smart_status");
                        drive.RaidMode = GetChildFieldData(node, "raid_mode");
                        drive.Removable = GetChildFieldData(node, "removable");
                        rdStatus.Drives.Add(drive);
                    }
                }
            }

            return rdStatus;
        }

        public UserRaidStatus GetUserRaidStatus()
        {
            string method = "user_raid_status";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(UserRaidStatus)) as UserRaidStatus;
        }

        /// <summary>
        /// Queries users/{id} with the id escaped and returns the first parsed user, or null for an
        /// empty list.
        /// </summary>
        public User GetUserInfo(string userID)
        {
            User userInfo = null;
            string methodWithParams = string.Format("users/{0}", EscapeQueryValue(userID));
            Users users = GetUsers(methodWithParams);

            if (users != null && 0 < users.Count)
            {
                userInfo = users[0];
            }

            return userInfo;
        }

        /// <summary>
        /// Full user list, parsed by the shared GetUsers(string) helper.
        /// </summary>
        public Users GetUsers()
        {
            string method = "users";
            return GetUsers(method);
        }

        /// <summary>
        /// XML list of device users, optionally filtered by a username appended unescaped. Each
        /// device_user element becomes a DeviceUserInfo through the XmlNode overload of
        /// GetFieldData, with missing fields left empty. Returns an empty collection rather than
        /// null when the reply has no entries.
        /// </summary>
        public DeviceUsers GetDeviceUsers(string deviceUser = "")
        {
            DeviceUsers deviceUsers = new DeviceUsers();
            string method = "device_user";
            if (!string.IsNullOrEmpty(deviceUser))
            {
                method = method + "?username=" + deviceUser;
            }
            method = GetAuthParams(method);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                XmlNodeList parentNodes = doc.SelectNodes("/device_users/device_user");

                if (parentNodes != null && parentNodes.Count > 0)
                {
                    foreach (XmlNode parentNode in parentNodes)
                    {
                        DeviceUserInfo deviceUserInfo = new DeviceUserInfo();
                        deviceUserInfo.DeviceUserId = GetFieldData(parentNode, "device_user_id");
                        deviceUserInfo.DeviceUserAuthCode = GetFieldData(parentNode, "device_user_auth_code");
                        deviceUserInfo.UserName = GetFieldData(parentNode, "username");
                        deviceUserInfo.DeviceRegDate = GetFieldData(parentNode, "device_reg_date");
                        deviceUserInfo.Type = GetFieldData(parentNode, "type");
                        deviceUserInfo.Name = GetFieldData(parentNode, "name");
                        deviceUserInfo.Active = GetFieldData(parentNode, "active");
                        deviceUserInfo.Email = GetFieldData(parentNode, "email");
                        deviceUserInfo.DAC = GetFieldData(parentNode, "dac");
                        deviceUserInfo.DACExpiration = GetFieldData(parentNode, "dac_expiration");
                        deviceUserInfo.TypeName = GetFieldData(parentNode, "type_name");
                        deviceUserInfo.Application = GetFieldData(parentNode, "application");
                        deviceUserInfo.EnableWanAccess = GetFieldData(parentNode, "enable_wan_access");
                        deviceUserInfo.UserId = GetFieldData(parentNode, "user_id");
                        deviceUsers.Add(deviceUserInfo);
                    }
                }
            }

            return deviceUsers;
        }

        /// <summary>
        /// JSON version of the device-user list. Returns null when the reply or its list wrapper is
        /// missing.
        /// </summary>
        public DeviceUserInfo[] GetDeviceUserInfoList(string deviceUser = "")
        {
            DeviceUserInfo[] devices = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");

            if (!string.IsNullOrEmpty(deviceUser))
            {
                parameters.Add("username", deviceUser);
            }

            string methodWithParams = string.Format("device_user?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);
            DeviceUserInfoListRoot result = _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserInfoListRoot)) as DeviceUserInfoListRoot;

            if (result != null && result.DeviceUserInfoList != null)
            {
                devices = result.DeviceUserInfoList.DeviceUserInfo;
            }

            return devices;
        }

        /// <summary>
        /// Fetches the record of this client's own device user (DeviceUserID) as JSON, or null when
        /// the reply lacks it.
        /// </summary>
        public DeviceUserInfo GetDeviceUserInfo()
        {
            DeviceUserInfo deviceInfo = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");
            string methodWithParams = string.Format("device_user/{0}?{1}", DeviceUserID, _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);
            DeviceUserInfoRoot result = _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserInfoRoot)) as DeviceUserInfoRoot;

            if (result != null && result.DeviceUserInfo != null)
            {
                deviceInfo = result.DeviceUserInfo;
            }

            return deviceInfo;
        }

        /// <summary>
        /// Reads update_counts as JSON without appending credentials. Any exception is logged and
        /// swallowed, so null means either no data or a failed call.
        /// </summary>
        public UpdateCounts GetUpdateCounts()
        {
            UpdateCounts updateCounts = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("format", "json");
            string methodWithParams = string.Format("update_counts?{0}", _httpHelper.GetParameters(parameters));
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, null, true);

            try
            {
                UpdateCountsRoot result = _httpHelper.GetResponseJsonObject(request, typeof(UpdateCountsRoot)) as UpdateCountsRoot;

                if (result != null && result.UpdateCounts != null)
                {
                    updateCounts = result.UpdateCounts;
                }
            }
            catch (Exception ex)
            {
                string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                ActionLogString.Invoke(ex.Message, location, false);
            }

            return updateCounts;
        }

        /// <summary>
        /// Reads the date and time settings, mapped onto DateTimeConfiguration.
        /// </summary>
        public virtual DateTimeConfiguration GetDateTimeConfiguration(string adminUserName, string adminPassword)
        {
            string method = "date_time_configuration";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(DateTimeConfiguration)) as DateTimeConfiguration;
        }

        /// <summary>
        /// PUTs the date, NTP service and NTP server fields; time_zone_name is added only when
        /// non-empty. The reply is parsed as XML but not inspected.
        /// </summary>
        public virtual void SetDateTimeConfiguration(DateTimeConfiguration dateTimeConfig, string adminUserName, string adminPassword)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("datetime", dateTimeConfig.DateTime);
            parameters.Add("ntpservice", dateTimeConfig.NtpService);
            parameters.Add("ntpsrv0", dateTimeConfig.NtpServer0);
            parameters.Add("ntpsrv1", dateTimeConfig.NtpServer1);
            parameters.Add("ntpsrv_user", dateTimeConfig.NtpServerUser);
            if (!string.IsNullOrEmpty(dateTimeConfig.TimeZoneName))
            {
                parameters.Add("time_zone_name", dateTimeConfig.TimeZoneName);
            }

            string methodWithParams = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
            _httpHelper.GetResponseXmlDocument(request);
        }

        public virtual TimeZones GetTimeZones(string adminUserName, string adminPassword)
        {
            string method = "time_zones";
            method = GetAuthParams(method);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, method, null, true);
            return _httpHelper.GetResponseObject(request, typeof(TimeZones)) as TimeZones;
        }

        /// <summary>
        /// Acknowledges one alert on the 2.1 alerts resource. Returns true when /alerts/status
        /// reads "success".
        /// </summary>
        public bool ClearAlert(string alertId)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("simple", RESULT_STATUS_TRUE);
            parameters.Add("alert_id", alertId);
            parameters.Add("ack", RESULT_STATUS_TRUE);

            string methodWithParams = string.Format("alerts?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV2, methodWithParams, "PUT", true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

            if (doc != null)
            {
                string status = GetFieldData(doc, "/alerts/status");
                return IsSuccess(status);
            }

            return false;
        }

        /// <summary>
        /// Reply-word test: null or empty is false; otherwise the value is trimmed, lower-cased and
        /// compared exactly, so " TRUE " matches but "1" or "yes" does not. IsSuccess and IsYes
        /// below work the same way for "success" and "yes".
        /// </summary>
        public bool IsTrue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string tempValue = value.Trim().ToLower();
            return string.Compare(tempValue, RESULT_STATUS_TRUE) == 0;
        }

        public bool IsSuccess(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string tempValue = value.Trim().ToLower();
            return string.Compare(tempValue, RESULT_STATUS_SUCCESS) == 0;
        }

        public bool IsYes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string tempValue = value.Trim().ToLower();
            return string.Compare(tempValue, RESULT_STATUS_YES) == 0;
        }

        /// <summary>
        /// Setting the delegate also pushes it to HttpHelper when one exists, so replacing it after
        /// construction also changes request logging. Before Init the helper is null, and Init
        /// copies the delegate itself.
        /// </summary>
        public Action<string, string, bool> ActionLogString
        {
            get { return _actionLogString; }
            set
            {
                _actionLogString = value;
                if (_httpHelper != null)
                {
                    _httpHelper.LogString = _actionLogString;
                }
            }
        }

        public Action<Stream, string, bool> ActionLogStream
        {
            get { return _actionLogStream; }
            set
            {
                _actionLogStream = value;
                if (_httpHelper != null)
                {
                    _httpHelper.LogStream = _actionLogStream;
                }
            }
        }

        /// <summary>
        /// Only this class reads the error delegate; it is not handed to HttpHelper.
        /// </summary>
        public Action<string, string, bool> ActionLogError
        {
            get { return _actionLogError; }
            set { _actionLogError = value; }
        }

        /// <summary>
        /// Static settings read when Init creates an HttpHelper. Changes affect only clients
        /// created afterwards.
        /// </summary>
        public static X509Certificate2 Certificate { get; set; }

        public static bool ValidateWAN { get; set; }

        public static bool ValidateLAN { get; set; }

        /// <summary>
        /// Written by IsMyBookLiveOrDuo on each probe. Because it is static, it holds the model
        /// from the most recent probe across all instances.
        /// </summary>
        private static string DeviceModelName { get; set; }

        /// <summary>
        /// Defaults are WAN validation on and LAN validation off. LogOrion is parsed with
        /// Convert.ToBoolean: a missing key gives null and so false, and text other than true/false
        /// throws FormatException, which the catch turns into false.
        /// </summary>
        static Orion()
        {
            ValidateLAN = false;
            ValidateWAN = true;
            try
            {
                IsLogging = Convert.ToBoolean(ConfigurationManager.AppSettings["LogOrion"]);
            }
            catch
            {
                IsLogging = false;
            }
        }

        /// <summary>
        /// Lazily builds a text logger writing Orion.log. Its AppName is the configured AppName, or
        /// "Orion" when that is missing, combined with the current user name as a path. The setter
        /// lets a host supply its own logger before the first use.
        /// </summary>
        public static Logger Logger
        {
            get
            {
                if (_logger == null)
                {
                    NameValueCollection nvc = new NameValueCollection();
                    string appName = ConfigurationManager.AppSettings["AppName"];
                    if (string.IsNullOrEmpty(appName))
                    {
                        appName = "Orion";
                    }

                    nvc.Add("AppName", Path.Combine(appName, Environment.UserName));
                    nvc.Add("LogType", "txt");
                    nvc.Add("LogFileName", "Orion.log");
                    nvc.Add("LogFileMaxSize", "16");

                    _logger = new Logger(nvc);
                }

                return _logger;
            }
            set
            {
                _logger = value;
            }
        }

        public static bool IsLogging { get; set; }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, as lower-case hex without separators; the 32-byte hash gives
        /// a 64-character string. GetDownloadURL uses it for request signatures.
        /// </summary>
        public static string ComputeHash(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            HashAlgorithm hashAlgorithm = new SHA256Managed();
            byte[] hash = hashAlgorithm.ComputeHash(bytes);
            string result = BitConverter.ToString(hash).Replace("-", string.Empty);
            return result.ToLower();
        }

        /// <summary>
        /// Logs a stream's text only while logging is on or forced. The whole stream is read as
        /// UTF-8, and content containing device_user_auth_code or password is not logged at all.
        /// The finally rewinds the stream to position 0 even when the content was withheld, so the
        /// stream must be seekable.
        /// </summary>
        public static void LogStream(Stream inStream, string location = "Orion", bool forceLogging = false)
        {
            if (IsLogging || forceLogging)
            {
                if (inStream == null)
                {
                    return;
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    try
                    {
                        inStream.CopyTo(memoryStream);
                        string str = Encoding.UTF8.GetString(memoryStream.ToArray());

                        // Don't log device user auth code or password
                        if (str.Contains("device_user_auth_code") || str.Contains("password"))
                        {
                            return;
                        }

                        LogString(str, location, false);
                    }
                    finally
                    {
                        inStream.Seek(0L, SeekOrigin.Begin);
                    }
                }
            }
        }

        /// <summary>
        /// Writes through the lazily created Logger only while logging is enabled or forced;
        /// otherwise the message is dropped.
        /// </summary>
        public static void LogString(string msg, string location = "Orion", bool forceLogging = false)
        {
            if (IsLogging || forceLogging)
            {
                Logger.Log(msg, location);
            }
        }

        public static void LogError(string message, string location = "Orion", bool forceLogging = false)
        {
            if (IsLogging || forceLogging)
            {
                Logger.LogError(message, location);
            }
        }

        /// <summary>
        /// Created by Init. Requests, cookies, the timeout and the last status code all go through
        /// it.
        /// </summary>
        protected HttpHelper _httpHelper { get; set; }

        /// <summary>
        /// Cache for IsEULAAccepted. Init resets it to false, and a positive check or AcceptEULA
        /// sets it.
        /// </summary>
        protected bool _isEULAAAccepted { get; set; }

        /// <summary>
        /// Probes the device model for Create with an exact, case-sensitive comparison against two
        /// fixed names. GetSystemInformation must return a document here, since sysInfo is used
        /// without a check.
        /// </summary>
        protected static bool IsMyBookLiveOrDuo(Orion orion)
        {
            SystemInformation sysInfo = orion.GetSystemInformation();
            DeviceModelName = sysInfo.ModelName;
            return DeviceModelName == "MyBookLive" || DeviceModelName == "MyBookLiveDuo";
        }

        /// <summary>
        /// Points the three instance delegates at the static logging methods. The setters forward
        /// to HttpHelper only once the helper exists.
        /// </summary>
        protected void InitLogActions()
        {
            ActionLogString = new Action<string, string, bool>(LogString);
            ActionLogStream = new Action<Stream, string, bool>(LogStream);
            ActionLogError = new Action<string, string, bool>(LogError);
        }

        /// <summary>
        /// Resolves both API base URIs against url, stores trimmed credentials, resets per-session
        /// state and creates a new HttpHelper. Order matters: the credential setters run before
        /// _authParams is checked, and Timeout is set last because it writes through the helper.
        /// Subclasses that use the protected constructor must call this before any request.
        /// </summary>
        protected void Init(Uri url, string deviceUserID = null, string deviceUserAuthCode = null, int timeout = 300000)
        {
            URLToUseV1 = new Uri(url, API_VERSION_1_0);
            URLToUseV2 = new Uri(url, API_VERSION_2_1);
            DeviceUserID = deviceUserID;
            DeviceUserAuthCode = deviceUserAuthCode;

            if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
            {
                _authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);
            }

            LastPollTime = 0u;
            _isEULAAAccepted = false;
            LoginSuccess = false;
            LogoutOnDispose = true;
            UseCookies = false;

            // HttpHelper gets an empty configuration collection, together with the static
            // certificate and validation flags as they are at this moment.
            KeyValueConfigurationCollection configEntries = new KeyValueConfigurationCollection();

            _httpHelper = new HttpHelper(configEntries, null, Certificate, ValidateWAN, ValidateLAN);
            _httpHelper.LogStream = ActionLogStream;
            _httpHelper.LogString = ActionLogString;

            Timeout = timeout;
        }

        /// <summary>
        /// A share counts as reachable only when remote access is on and either public access is on
        /// or its single ShareAccess entry is for exactly this user name with "RW". That comparison
        /// is case-sensitive, unlike the one in SetShareAccess.
        /// </summary>
        protected bool ShareIsAccessible(Share share, string shareName, string userName)
        {
            bool accessible = false;

            if (share != null && share.RemoteAccess)
            {
                if (share.PublicAccess)
                {
                    accessible = true;
                }
                else
                {
                    ShareAccess acl = share.ShareAccess;

                    if (acl != null && acl.UserName == userName && acl.Access == "RW")
                    {
                        accessible = true;
                    }
                }
            }

            return accessible;
        }

        /// <summary>
        /// Returns an empty string for a missing node or empty text, so callers get no null.
        /// </summary>
        protected string GetXMLNodeValue(XmlNode node)
        {
            string value = string.Empty;

            if (node != null && !string.IsNullOrEmpty(node.InnerText))
            {
                value = node.InnerText;
            }

            return value;
        }

        /// <summary>
        /// This XmlDocument overload accepts a null document. Calls whose argument has the static
        /// type XmlDocument bind here rather than to the XmlNode overload below, which uses its
        /// parent without a check.
        /// </summary>
        protected string GetFieldData(XmlDocument doc, string path)
        {
            string value = string.Empty;
            if (doc != null)
            {
                value = GetXMLNodeValue(doc.SelectSingleNode(path));
            }

            return value;
        }

        protected string GetChildFieldData(XmlNode parentNode, string childNode)
        {
            string value = string.Empty;
            if (parentNode != null)
            {
                value = GetXMLNodeValue(parentNode.SelectSingleNode(childNode));
            }

            return value;
        }

        /// <summary>
        /// Null becomes empty, and other values are trimmed. Credentials pass through here, so
        /// stray spaces do not reach the device.
        /// </summary>
        protected static string GetString(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Encoding.ASCII replaces non-ASCII characters with '?' before the Base64 step; "abc"
        /// encodes to "YWJj".
        /// </summary>
        protected string EncodeToBase64(string plainText)
        {
            byte[] plainTextBytes = Encoding.ASCII.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Writes data as a UTF-8 form body. ContentLength is set before the request stream opens,
        /// and all of this must happen before the response is requested.
        /// </summary>
        protected internal static void AddRequestContent(HttpWebRequest request, string data)
        {
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] byteArray = Encoding.UTF8.GetBytes(data);
            request.ContentLength = byteArray.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();
            }
        }

        /// <summary>
        /// Removes at most one leading and one trailing '/': "/Public/dir/" gives "Public/dir",
        /// "//x" gives "/x", and "/" gives an empty string. The path must not be null.
        /// </summary>
        protected string SetPath(string path)
        {
            string path_ = path;

            if (path_.StartsWith("/"))
            {
                path_ = path_.Substring(1, path_.Length - 1);
            }

            if (path_.EndsWith("/"))
            {
                path_ = path_.Substring(0, path_.Length - 1);
            }

            return path_;
        }

        /// <summary>
        /// Appends _authParams to a method string, and adds nothing when _authParams is empty or
        /// already present. Forced calls always append. Otherwise, with UseCookies on, CheckLogin
        /// runs first and credentials are appended only if HttpHelper holds no cookies; with
        /// UseCookies off they are appended. The separator is '&amp;' when '?' is already there:
        /// "dir/a?recursive=true" becomes "dir/a?recursive=true&amp;device_user_id=…".
        /// </summary>
        protected string GetAuthParams(string param, bool forceAuth = false)
        {
            string newParam = param;
            if (!string.IsNullOrEmpty(_authParams) && !newParam.Contains(_authParams))
            {
                if (!forceAuth && UseCookies)
                {
                    CheckLogin();
                }

                if (forceAuth || !UseCookies || _httpHelper.Cookies == null)
                {
                    newParam = newParam + (newParam.Contains("?") ? "&" : "?") + _authParams;
                }
            }

            return newParam;
        }

        /// <summary>
        /// Logs in on demand, once per session. Login forces its own credentials, so a call from
        /// GetAuthParams cannot loop back here.
        /// </summary>
        protected void CheckLogin()
        {
            if (LoginSuccess)
            {
                return;
            }

            Login((TextWriter)null);
        }

        /// <summary>
        /// Shared parser for users and users/{id}. Each /users/user element becomes a User, with
        /// is_admin and is_password read through IsTrue. Returns a collection in every case, empty
        /// when nothing parses.
        /// </summary>
        protected Users GetUsers(string param)
        {
            Users users = new Users();
            param = GetAuthParams(param);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, param, null, true);
            XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
            if (doc != null)
            {
                XmlNodeList nodes = doc.SelectNodes("/users/user");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        User user = new User();
                        user.UserId = GetFieldData(node, "user_id");
                        user.UserName = GetFieldData(node, "username");
                        user.FullName = GetFieldData(node, "fullname");
                        user.IsAdmin = IsTrue(GetFieldData(node, "is_admin"));
                        user.IsPassword = IsTrue(GetFieldData(node, "is_password"));
                        users.Add(user);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Same device_description resource as GetDeviceDescription, sent as PUT with the new
        /// machine name and description; owner and the Base64 pw go in the query.
        /// </summary>
        protected HttpWebRequest GetRenameHostnameRequest(string userName, string password, string newName, string newDescription)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("owner", userName);
            string pw = GetString(password);
            parameters.Add("pw", EncodeToBase64(pw));
            parameters.Add("machine_name", newName);
            parameters.Add("machine_desc", newDescription);

            string methodWithParams = string.Format("device_description?{0}", _httpHelper.GetParameters(parameters));
            methodWithParams = GetAuthParams(methodWithParams);

            return _httpHelper.GetRequest(URLToUseV1, methodWithParams, "PUT", true);
        }

        /// <summary>
        /// XmlNode overload used for child elements of list entries. Returns the node's InnerText,
        /// or an empty string when the node is absent; the parent must not be null.
        /// </summary>
        protected string GetFieldData(XmlNode parentnode, string path)
        {
            XmlNode node = parentnode.SelectSingleNode(path);

            if (node != null)
            {
                return node.InnerText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds one multipart part header: "--boundary", one "Key: value" line per header, then a
        /// blank line, joined with Environment.NewLine and returned as UTF-8 bytes. With boundary
        /// "b" and a single Content-Type: text/plain header, the text is --b, then Content-Type:
        /// text/plain, then an empty line.
        /// </summary>
        protected byte[] CreateHeader(string boundary, NameValueCollection headers)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("--");
            sb.Append(boundary);
            sb.AppendLine();
            foreach (string key in headers.AllKeys)
            {
                sb.Append(key);
                sb.Append(": ");
                sb.AppendLine(headers[key]);
            }
            sb.AppendLine();
            string data = sb.ToString();
            return Encoding.UTF8.GetBytes(data);
        }

        /// <summary>
        /// Creates only the immediate parent directory of path, which is the text before the last
        /// '/', so "a/b/c.txt" creates "a/b". A path without '/' does nothing, and failures are
        /// logged and ignored.
        /// </summary>
        protected void EnsureDirectoryExists(string path)
        {
            try
            {
                int lastSlash = path.LastIndexOf("/");
                if (lastSlash > -1)
                {
                    string parentPath = path.Substring(0, lastSlash);
                    CreateDirectory(parentPath, null);
                }
            }
            catch (Exception ex)
            {
                string location = GetType().Name + "." + MethodBase.GetCurrentMethod();
                ActionLogString.Invoke(ex.Message, location, false);
            }
        }

        /// <summary>
        /// In this class, any reply that parses without throwing counts as a new account. Overrides
        /// may return the other enum values.
        /// </summary>
        protected virtual CreateRemoteUserAccountResult GetResponseForCreateWD2goDeviceUser(HttpWebRequest request)
        {
            _httpHelper.GetResponseXmlDocument(request);
            return CreateRemoteUserAccountResult.NewAccountCreated;
        }

        /// <summary>
        /// Packs an HRESULT: severity goes in bit 31, facility from bit 16 upward, and the code in
        /// the low bits. Severity 1, facility 7 and code 5 give 0x80070005, which is a negative
        /// int.
        /// </summary>
        protected static int MakeHResult(uint severity, uint facility, int code)
        {
            return (int)severity << 31 | (int)facility << 16 | code;
        }

        /// <summary>
        /// Uri.EscapeDataString for one value; null passes through as null.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }

        // This destructor will run only if the Dispose method
        // does not get called.
        ~Orion()
        {
            Dispose(false);
        }

        /// <summary>
        /// Finalization is suppressed only after the disposal work, so the finalizer does not
        /// repeat it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once. When a login succeeded and LogoutOnDispose is set, it sends Logout and
        /// swallows any exception, so disposal does not fail on a network error. It then marks the
        /// instance disposed and detaches the logging delegates from HttpHelper and from this
        /// object. isDisposing does not change what happens.
        /// </summary>
        protected void Dispose(bool isDisposing)
        {
            if (!isDisposed)
            {
                if (LoginSuccess)
                {
                    try
                    {
                        if (LogoutOnDispose)
                        {
                            Logout(null);
                            LoginSuccess = false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                isDisposed = true;

                if (_httpHelper != null)
                {
                    _httpHelper.LogString = null;
                    _httpHelper.LogStream = null;
                }

                ActionLogString = null;
                ActionLogStream = null;
                ActionLogError = null;
            }
        }

        /// <summary>
        /// Outcome of CreateUser and UpdateUser, which report errors through these values instead
        /// of throwing.
        /// </summary>
        public enum CreateOrRenameUserResult
        {
            Successful = 0,
            FailedBecauseUsernameAlreadyExists = 1,
            FailedBecauseUnknownError = 2,
        }

        /// <summary>
        /// Outcome of CreateWD2goDeviceUser; the base class returns only NewAccountCreated.
        /// </summary>
        public enum CreateRemoteUserAccountResult
        {
            NewAccountCreated = 0,
            AccountAlreadyExists = 1,
            AccountCreationFailed = 2,
        }
    }
}
