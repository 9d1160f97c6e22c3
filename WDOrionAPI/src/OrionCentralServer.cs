/*
 * Calls a central Orion web service over HTTPS to fetch client communication data, activate a
 * device, look up a device user, and list or authenticate the device users of an account. Each API
 * method builds a parameter dictionary and appends the optional brand. It then turns the
 * dictionary into a query string through the shared HttpHelper, requests a path under a versioned
 * REST root built by GetOrionServer, and deserializes the reply. The host comes from the
 * constructor or, if that is null or empty, from the OrionServer app setting. Log delegates start
 * from Orion's static ones and are forwarded to the helper by the property setters; Dispose
 * detaches them again.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using WDHttpHelper;
using WDOrionAPI.Serializable;

namespace WDOrionAPI
{
	/// <summary>
	/// 
	/// </summary>
	public class OrionCentralServer : IDisposable
	{
		private bool				isDisposed				= false;
		/// <summary>
		/// Versioned REST roots used as the URI path in GetOrionServer; only GetWD2goDeviceUsers
		/// uses version 2.
		/// </summary>
		protected const string		CENTRAL_SERVER_API_VERSION	= "/api/1.0/rest/";
		protected const string		CENTRAL_SERVER_API_VERSION_2= "/api/2.0/rest/";

		#region " Construction "
		/// <summary>
		/// 
		/// </summary>
		/// <param name="serverUrl"></param>
		public OrionCentralServer(string serverUrl = null, string brand = null)
		{
			// A null or empty server defers to the OrionServer app setting on first read of the
			// OrionServer property; a null or empty brand means no brand parameter is ever sent.
			_orionServer	= serverUrl;
            _brand          = brand;

            // An empty configuration collection is passed, with the certificate and the
            // ValidateWAN and ValidateLAN values read from Orion's static members at construction
            // time.
            KeyValueConfigurationCollection config  = new KeyValueConfigurationCollection();
            _httpHelper						= new HttpHelper(config, null, Orion.Certificate, Orion.ValidateWAN, Orion.ValidateLAN);

			// Each setter also pushes its delegate into _httpHelper, which is already assigned at
			// this point; the two direct helper assignments that follow set the same values again.
			ActionLogString					= Orion.LogString;
			ActionLogStream					= Orion.LogStream;
			ActionLogError					= Orion.LogError;
			_httpHelper.LogStream			= ActionLogStream;
			_httpHelper.LogString			= ActionLogString;
		}

		/// <summary>
		/// 
		/// </summary>
		~OrionCentralServer()
		{
			// Finalizer path: it runs the same body as the explicit Dispose, because the
			// isDisposing flag is not consulted.
			Dispose(false);
		}

		/// <summary>
		/// 
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="isDisposing"></param>
		protected void Dispose(bool isDisposing)
		{
			// The flag makes a repeated Dispose, or the finalizer after an explicit Dispose, do
			// nothing; the helper itself is kept and only its log delegates are detached.
			if (!isDisposed)
			{
				isDisposed = true;

				if (_httpHelper != null)
				{
					_httpHelper.LogStream	= null;
					_httpHelper.LogString	= null;
				}

				ActionLogString				= null;
				ActionLogStream				= null;
				ActionLogError				= null;
			}
		}
		#endregion

		#region " Properties "
		/// <summary>
		/// 
		/// </summary>
		protected readonly HttpHelper _httpHelper;
		/// <summary>
		/// Host name only, without scheme or port, which GetOrionServer supplies.
		/// </summary>
		String _orionServer = String.Empty;
        string _brand       = null;
		/// <summary>
		/// 
		/// </summary>
		public Action<string, string, bool>	ActionLogString
		{
			get { return _actionLogString; }
			set {
					_actionLogString = value;

					if (_httpHelper != null)
						_httpHelper.LogString = _actionLogString;
				}
		}
		private Action<string, string, bool>			_actionLogString;

		/// <summary>
		/// 
		/// </summary>
		public Action<Stream, string, bool>	ActionLogStream
		{
			get { return _actionLogStream; }
			set {
					_actionLogStream = value;

					if (_httpHelper != null)
						_httpHelper.LogStream = _actionLogStream;
				}
		}
		private Action<Stream, string, bool>			_actionLogStream;

		/// <summary>
		/// 
		/// </summary>
		public Action<string, string, bool>	ActionLogError
		{
			// Unlike the other two delegates, this one is not forwarded to the helper, and nothing
			// in this class invokes it.
			get { return _actionLogError; }
			set { _actionLogError = value; }
		}
		private Action<string, string, bool>			_actionLogError;

		/// <summary>
		/// 
		/// </summary>
		public String OrionServer
		{
			get
			{
				// A non-empty setting is cached in _orionServer; if the setting is missing too,
				// the result is null and each later read queries AppSettings again.
				if (String.IsNullOrEmpty(_orionServer))
					_orionServer = ConfigurationManager.AppSettings["OrionServer"];
				return _orionServer;
			}
		}
		#endregion

		#region " Methods "
		/// <summary>
		/// 
		/// </summary>
		/// <param name="api"></param>
		/// <returns></returns>
		protected Uri GetOrionServer(string api)
		{
			UriBuilder retValue = new UriBuilder("https", OrionServer, 443, api);
			return retValue.Uri;
		}
		#endregion

		#region " API's"
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public ClientCommunication GetClientCommunication()
		{
			Dictionary<string, string> parameters	= new Dictionary<string, string>();
			// The type codes are sent as given; brand is added only when non-empty, as in every
			// call in this class.
			parameters.Add("client_type", "7");
			parameters.Add("app_type", "4");
            if (!String.IsNullOrEmpty(_brand))
                parameters.Add("brand", _brand);

			String url				= String.Format("{0}?{1}", "client_communication", _httpHelper.GetParameters(parameters));
			HttpWebRequest request	= _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), url);
			// Unlike the other lookups, this reads the reply with GetResponseObject and sends no
			// format=json; the cast yields null if the result is not a ClientCommunication.
			return _httpHelper.GetResponseObject(request, typeof(ClientCommunication)) as ClientCommunication;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="deviceActivationCode"></param>
		/// <returns></returns>
		public DeviceUserActivation ActivateDevice(String deviceActivationCode)
		{
			DeviceUserActivation retValue			= null;
			Dictionary<string, string> parameters	= new Dictionary<string, string>();
			parameters.Add("format", "json");
            if (!String.IsNullOrEmpty(_brand))
                parameters.Add("brand", _brand);

			// The activation code becomes a path segment as passed, e.g. code ABC gives
			// device_user_activation/ABC followed by the query string.
			String url		= String.Format("{0}/{1}?{2}", "device_user_activation", deviceActivationCode, _httpHelper.GetParameters(parameters));
			HttpWebRequest request	= _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), url);
			DeviceUserActivationRoot parentObject		= _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserActivationRoot)) as DeviceUserActivationRoot;
			// Null is returned when the reply does not deserialize to the root type or carries no
			// DeviceUserActivation.
			if (parentObject != null && parentObject.DeviceUserActivation != null)
				retValue = parentObject.DeviceUserActivation;

			return retValue;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="deviceUserID"></param>
		/// <param name="deviceUserAuthCode"></param>
		/// <returns></returns>
		public DeviceUser DeviceUser(String deviceUserID, String deviceUserAuthCode)
		{
			DeviceUser retValue							= null;
			Dictionary<string, string> parameters		= new Dictionary<string, string>();
			parameters.Add("device_user_auth", deviceUserAuthCode);		// <device_user_auth>
			parameters.Add("format", "json");
            if (!String.IsNullOrEmpty(_brand))
                parameters.Add("brand", _brand);

			// The user ID goes in the path and the auth code in the query string.
			String url									= String.Format("{0}/{1}?{2}", "device_user", deviceUserID, _httpHelper.GetParameters(parameters));
			HttpWebRequest request						= _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), url);
			DeviceUserRoot parentObject					= _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserRoot)) as DeviceUserRoot;
			// Same unwrapping as ActivateDevice: a null root or a null inner user yields null.
			if (parentObject != null && parentObject.DeviceUser != null)
				retValue = parentObject.DeviceUser;

			return retValue;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="email"></param>
		/// <param name="password"></param>
		/// <returns></returns>
		public WD2GoDeviceUser[] GetWD2goDeviceUsers(string email, string password)
		{
			WD2GoDeviceUser[] retValue					= null;
			Dictionary<string, string> parameters		= new Dictionary<string, string>();
			Dictionary<string, string> credentials		= new Dictionary<string, string>();
			credentials.Add("email", email);
			// Password is trimmed, and a null password becomes empty; email is sent unchanged. Both
			// go in a POST body, never in the URL; rest_method=GET keeps the call a read.
			credentials.Add("password", GetString(password));
			parameters.Add("rest_method", HttpHelper.REST_METHOD_GET);
			parameters.Add("format", "json");
            if (!String.IsNullOrEmpty(_brand))
                parameters.Add("brand", _brand);

			String url									= String.Format("{0}?{1}", "device_users", _httpHelper.GetParameters(parameters));
			// The credentials body is written after the request is created and before the response
			// is read, so this order must be kept.
			HttpWebRequest request						= _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION_2), url, HttpHelper.REST_METHOD_POST);
			Orion.AddRequestContent(request, _httpHelper.GetParameters(credentials));
			WD2GoDeviceUserList parentObject			= _httpHelper.GetResponseJsonObject(request, typeof(WD2GoDeviceUserList)) as WD2GoDeviceUserList;
			if (parentObject != null && parentObject.WD2GoDeviceUsers != null)
				retValue = parentObject.WD2GoDeviceUsers.OrderByDescending(x => x.Device == null ? null : x.Device.UserSubDomain).Distinct(new WD2GoDeviceUserComparer()).ToArray();

			return retValue;
		}
		#endregion

        #region " WD2GoDeviceUserComparer "
        /// <summary>
        /// Two users match when both have a Device and the SerialNumber strings are equal, so two
        /// null serial numbers also match. GetHashCode returns 0 for a null user, device or serial,
        /// which stays consistent with Equals.
        /// </summary>
        private class WD2GoDeviceUserComparer : IEqualityComparer<WD2GoDeviceUser>
        {
            public bool Equals(WD2GoDeviceUser x, WD2GoDeviceUser y)
            {
                //Check whether the compared objects reference the same data.
                if (Object.ReferenceEquals(x, y)) return true;

                //Check whether any of the compared objects is null.
                if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null)) 
                    return false;

                //Check whether the devices' properties are equal.
                if (Object.ReferenceEquals(x.Device, null) || Object.ReferenceEquals(y.Device, null))
                    return false;

                //Check whether the serial numbers are the same.
                return (x.Device.SerialNumber == y.Device.SerialNumber);
            }

            public int GetHashCode(WD2GoDeviceUser user)
            {
                //Check whether the object is null
                if (Object.ReferenceEquals(user, null)) return 0;

                //Check whether the Device object is null.
                if (Object.ReferenceEquals(user.Device, null)) return 0;

                //Check whether the SerialNumber object is null.
                if (Object.ReferenceEquals(user.Device.SerialNumber, null)) return 0;

                //Get the hashcode of the serial number
                return user.Device.SerialNumber.GetHashCode();
            }
        }
        #endregion

        #region " Static "
        /// <summary>
        /// 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        static protected string GetString(string value)
		{
			// Null or empty gives String.Empty, and anything else is trimmed: "  pw " becomes "pw"
			// and "   " becomes empty.
			if (!String.IsNullOrEmpty(value))
				return value.Trim();

			return String.Empty;
		}
		#endregion

        /// <summary>
        /// Posts the email and trimmed password to user_auth on the version 1 root with
        /// rest_method=GET and no format parameter; the reply is read with a null target type and
        /// nothing is returned.
        /// </summary>
        public void AuthenticateWD2goAccount(string email, string password)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            Dictionary<string, string> credentials = new Dictionary<string, string>();
            credentials.Add("email", email);
            credentials.Add("password", GetString(password));
            parameters.Add("rest_method", HttpHelper.REST_METHOD_GET);
            if (!String.IsNullOrEmpty(_brand))
                parameters.Add("brand", _brand);

            String url = String.Format("{0}?{1}", "user_auth", _httpHelper.GetParameters(parameters));
            HttpWebRequest request = _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), url, HttpHelper.REST_METHOD_POST);
            Orion.AddRequestContent(request, _httpHelper.GetParameters(credentials));
            _httpHelper.GetResponseObject(request, null);
        }
	}
}
