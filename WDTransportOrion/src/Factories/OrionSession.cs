/*
 * Represents one connection to an Orion device and gives callers a path helper, a root folder,
 * storage and firmware queries, relay limits and credentials. The constructor splits the transport
 * path into Identifier, Share and Path. Authorize stores credentials and mirrors them into
 * SessionConfiguration when one is attached. The API client sits in the Orion property under
 * _syncRoot and is rebuilt when Url is assigned or Login runs, which disposes the previous client.
 * ClientComm caches the relay limits and, once the update period has passed, refreshes them from a
 * local Throttle.xml file or else from the central server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Configuration;

using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;

using WDOrionAPI;
using WDOrionAPI.Serializable;

namespace WDTransportOrion.Factories
{
	public class OrionSession : ISessionMyCloud
	{
		internal TextWriter Metrics;
		/// <summary>
		/// MinValue makes the first ClientComm read always refresh, since the elapsed time then
		/// reaches any update period.
		/// </summary>
		protected DateTime _lastClientCommUpdateTime = DateTime.MinValue;
		/// <summary>
		/// These default values are returned until a refresh succeeds. A central-server fetch
		/// replaces the whole object, while Throttle.xml overwrites its fields one by one.
		/// </summary>
		protected ClientCommunication _clientComm = new ClientCommunication();
		protected ILog _log;
		/// <summary>
		/// Guards _orion and the Login and Logout sequences. C# locks are re-entrant, so Login and
		/// Logout can call the Orion setter, which takes the same lock, while they hold it.
		/// </summary>
		protected object _syncRoot;
		protected Uri _url;
		/// <summary>
		/// Checks only that an auth code is stored and non-empty, without contacting the device; an
		/// empty SecureString gives false. Because this is a protected field, a subclass can swap
		/// in another check.
		/// </summary>
		protected Func<OrionSession, bool> asyncGetHasValidCredentials = (session) =>
		{
			if(session == null || session.DeviceUserAuthCode == null || session.DeviceUserAuthCode.Length == 0)
			{
				return false;
			}
			return true;
		};
		// BaseSession properties:
		private string basePath;

		protected IFolder BaseFolder;
		private SecureString _deviceUserAuthCode;
		private string _deviceUser;

		/// <summary>
		/// Read and replaced only through the Orion property, which locks _syncRoot and disposes
		/// the client it replaces.
		/// </summary>
		protected WDOrionAPI.Orion _orion;

		protected IPath _pathHelper;


		public OrionSession(string path)
		{
			UseSnapshot = false;
			Log = new BaseLog();
			_syncRoot = new object();
			_pathHelper = new Functions.OrionPath();

			// OrionPath does the tokenizing; only the first token feeds Identifier and Share.
			var tokensArray = _pathHelper.Tokenize(path).ToArray();
			// Splits on both separators and drops empty entries. A first token "dev/share" gives
			// Identifier "dev" and Share "share", while "dev" alone leaves Share null. A token
			// made only of separators leaves identifiers empty, and the next line throws
			// IndexOutOfRangeException.
			var identifiers = tokensArray[0].Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
			Identifier = identifiers[0];
			if(identifiers.Length>1)
				Share = identifiers[1];
			// Path joins the tokens from the third onward. With exactly two tokens, Path.Combine
			// gets an empty array and returns an empty string; with one token, Path stays null.
			if(tokensArray.Length > 1)
				Path = System.IO.Path.Combine(tokensArray.Skip(2).ToArray());
			// Absolute paths are rooted at "/", and abstract ones at the identifier plus the
			// platform separator, such as "dev\" on Windows.
			PathHelper.AbsoluteRootPath = System.IO.Path.AltDirectorySeparatorChar.ToString();
			PathHelper.AbstractRootPath = identifiers[0] + System.IO.Path.DirectorySeparatorChar;
			this.BasePath = path;
			Metrics = null;
		}

		public bool UseSnapshot { get; set; }

		/// <summary>
		/// Created lazily, so logging still works after the internal setter has been given null.
		/// </summary>
		public ILog Log
		{
			get
			{
				if(_log == null)
				{
					_log = new BaseLog();
				}
				return _log;
			}
			internal set
			{
				_log = value;
			}
		}

		// LogHelper methods
		private void LogString(string message, string location, bool forceLogging)
		{
			// Logs only when the Orion logging flag is on or the caller forces it. NUL characters
			// are stripped from the local copy only, and the raw message goes to the Orion logger.
			// Example: message "ok" with location "Login" gives " Message=ok Location=Login".
			if(Orion.IsLogging || forceLogging)
			{
				string logmsg = string.Format("{0}{1}",
						   (string.IsNullOrEmpty(message)) ? string.Empty : " Message=" + message.Replace("\0", string.Empty),
						   (string.IsNullOrEmpty(location)) ? string.Empty : " Location=" + string.Format("{0}", location));
				Log.LogMessage(logmsg);
				WDOrionAPI.Orion.LogString(message, location, forceLogging);
			}
		}

		private void LogError(string message, string location, bool forceLogging)
		{
			if(Orion.IsLogging || forceLogging)
			{
				string logmsg = string.Format("{0}{1}",
						   (string.IsNullOrEmpty(message)) ? string.Empty : " Message=" + message.Replace("\0", string.Empty),
						   (string.IsNullOrEmpty(location)) ? string.Empty : " Location=" + string.Format("{0}", location));
				Log.LogError(logmsg);
				WDOrionAPI.Orion.LogError(message, location, forceLogging);
			}
		}

		private void LogStream(Stream inStream, string location, bool forceLogging)
		{
			if(Orion.IsLogging || forceLogging)
			{
				if(inStream == null)
					return;

				using(MemoryStream memstream = new MemoryStream())
				{
					try
					{
						// Copies from the stream's current position to its end, and any copy or
						// decode error is swallowed without logging.
						inStream.CopyTo(memstream);
						// GetBuffer returns the whole internal array, which can run past the
						// copied length with zero bytes; LogString strips those NUL characters.
						string message = Encoding.UTF8.GetString(memstream.GetBuffer());
						// Passing false means a forced call made while logging is off still copies
						// the stream, but LogString then writes nothing.
						LogString(message, location, false);
					}
					catch(Exception)
					{
					}
					finally
					{
						inStream.Seek(0, SeekOrigin.Begin); // Go back to the beginning of the original stream.
					}
				}
			}
		}

		// Local methods and properties
		public string Share { get; set; }

		public string Path { get; set; }

		public string DeviceTypeUrn { get; set; }

		public Uri lan { get; set; }

		public Uri lanSecure { get; set; }

		public Uri wan { get; set; }

		public Uri wanSecure { get; set; }

		public uint ConnectionType { get; set; }

		/// <summary>
		/// Selects nodeName by XPath and, when childNodeName is given, that child under it. A
		/// missing parent node combined with a child name throws NullReferenceException, which
		/// ClientComm's catch absorbs.
		/// </summary>
		protected string GetValue(XmlDocument doc, string nodeName, string childNodeName=null)
		{
			var node = doc.SelectSingleNode(nodeName);
			if(!string.IsNullOrEmpty(childNodeName))
			{
				var childNode = node.SelectSingleNode(childNodeName);
				return GetNodeInnerText(childNode);
			}
			return GetNodeInnerText(node);
		}

		/// <summary>
		/// Returns an empty string for a missing node or for empty text, so callers can treat both
		/// cases as "0".
		/// </summary>
		protected string GetNodeInnerText(XmlNode node)
		{
			string retval = string.Empty;
			if(node != null && !string.IsNullOrEmpty(node.InnerText))
			{
				retval = node.InnerText;
			}
			return retval;
		}

		/// <summary>
		/// Refreshes once the seconds since the last refresh reach UpdatePeriod. With UpdatePeriod
		/// 60, a read 59 seconds later returns the cached values and a read 60 seconds later
		/// reloads them; an UpdatePeriod of 0 reloads on every read.
		/// </summary>
		protected ClientCommunication ClientComm
		{
			get
			{
				// if has elapsed the update period update the values
				if((DateTime.Now - _lastClientCommUpdateTime).TotalSeconds >= _clientComm.UpdatePeriod)
				{
					// try to read updated values from configFile
					var configfile = @"C:\ProgramData\ObsaVio\DALMEVIA Sync\Throttle.xml";
					// The local file takes priority, and the central server is asked only when the
					// file is absent.
					if(File.Exists(configfile))
					{
						try
						{
							XmlDocument doc = new XmlDocument();
							// A null XmlResolver keeps the parser from resolving external DTDs or
							// entities while loading.
							doc.XmlResolver = null;
							doc.Load(configfile);
							string ival;
							ival = GetValue(doc, "/client_communication/update_period");
							// Each value is read and assigned in turn, with empty ones stored as
							// 0. A value that fails to parse ends the sequence, leaving earlier
							// fields updated and later ones unchanged. The UpdatePeriod read here
							// sets the interval for the next refresh.
							_clientComm.UpdatePeriod = Convert.ToUInt64(string.IsNullOrEmpty(ival) ? "0" : ival);

							ival = GetValue(doc, "/client_communication/measurement_period");
							_clientComm.MeasurementPeriod = Convert.ToUInt64(string.IsNullOrEmpty(ival) ? "0" : ival);

							ival = GetValue(doc, "/client_communication/relay", "data_rate_limit");
							_clientComm.Relay.DataRateLimit = Convert.ToUInt64(string.IsNullOrEmpty(ival) ? "0" : ival);

							ival  = GetValue(doc, "/client_communication/relay", "file_size_limit");
							_clientComm.Relay.FileSizeLimit = Convert.ToUInt64(string.IsNullOrEmpty(ival) ? "0" : ival); ;
						}
						catch
						{
						}
					}
					else
					{
						// if not use central server
						try
						{
							// A failed fetch leaves the previous values in place.
							using(OrionCentralServer central = new OrionCentralServer(OrionServer, null))
							{
								// The server logs through this session's helpers, so its output
								// follows the same logging flag.
								central.ActionLogString = LogString; // Action<string, string, bool>
								central.ActionLogError = LogError;  // Action<string, string, bool>
								central.ActionLogStream = LogStream; // Action<Stream, string, bool>
								_clientComm = central.GetClientCommunication();
							}
						}
						catch
						{
						}
					}
					// The time is stamped even when loading failed, so the next attempt waits a
					// full update period.
					_lastClientCommUpdateTime = DateTime.Now;
				}
				return _clientComm;
			}
		}

		/// <summary>
		/// Each read can trigger a ClientComm refresh.
		/// </summary>
		public ulong FileSizeLimit //bytes
		{
			get
			{
				return ClientComm.Relay.FileSizeLimit;
			}
		}

		public ulong DataRateLimit //bytes/s
		{
			get
			{
				// The relay value is divided by 8 using integer division: 8000000 gives 1000000,
				// and 15 gives 1.
				return ClientComm.Relay.DataRateLimit / 8;
			}
		}

		public Uri Url
		{
			get
			{
				return _url;
			}
			// Assigning a non-null Url replaces the API client (the old one is disposed by the
			// Orion setter), built with the DeviceUser and DeviceUserAuthCode set by then: without
			// an auth code it sends none until Authorize stores one and Login builds the client again.
			set
			{
				_url = value;
				if(_url != null)
					Orion = WDOrionAPI.Orion.CreateInstanceById(DeviceTypeUrn, _url, DeviceUser, DeviceUserAuthCode == null ? null : DeviceUserAuthCode.ConvertToUnsecureString(), 300000);
			}
		}

		public bool useLanSecure { get; set; }

		public string CentralServerUrl { get; set; }


		private static string _orionServer = string.Empty;
		public static string OrionServer {
			get
			{
				// Read from the application's "OrionServer" appSetting. While the result is null
				// or empty, the lookup repeats on every access.
				if(string.IsNullOrEmpty(_orionServer))
				{
					_orionServer = ConfigurationManager.AppSettings["OrionServer"];
				}
				return _orionServer;
			}
		}

		// Session methods and properties
		public string Identifier { get; set; }

		/// <summary>
		/// Always empty; StorageInfo passes it to OrionStorageInfo.
		/// </summary>
		public string FriendlyName { get { return string.Empty; } }

		public string DataPath { get; set; }

		public string BasePath
		{
			get { return basePath; }
			set { basePath = value; }
		}

		public CancellationToken CancelConnection { get; set; }

		public System.Configuration.Configuration SessionConfiguration { get; set; }

		public IFolder Folder
		{
			get
			{
				// Created once with an empty path and reused for every later read.
				if(BaseFolder == null)
				{
					BaseFolder = new Functions.OrionFolder(this, string.Empty);
				}
				return BaseFolder;
			}
		}

		/// <summary>
		/// VersionInfo and StorageInfo query the device on every read and need a client from Url or
		/// Login. While Orion is null they throw NullReferenceException.
		/// </summary>
		public Version VersionInfo
		{
			get
			{
				return Orion.GetFirmwareVersion();
			}
		}

		public IStorageInfo StorageInfo
		{
			get
			{
				WDOrionAPI.Serializable.StorageUsage usage = Orion.GetStorageUsage();
				return new Functions.OrionStorageInfo(usage, FriendlyName, BasePath);
			}
		}

		public IBlacklist Blacklist
		{
			get { return OrionBlacklist.Blacklist; }
		}

		public object Tag { get; set; }

		/// <summary>
		/// Blocks the calling thread until the thread-pool check finishes. That check reads
		/// DeviceUserAuthCode, which may load the code from SessionConfiguration.
		/// </summary>
		public bool HasValidCredentials
		{
			get
			{
				Task<bool> hasValidCredentials = null;
				hasValidCredentials = HasValidCredentialsTask(); // call async
				hasValidCredentials.Wait(); // wait for task to finish
				return hasValidCredentials.Result;
			}
		}

		/// <summary>
		/// The callback receives this session and two setters, and the values are applied only if
		/// it returns true. Authorize does not rebuild the API client.
		/// </summary>
		public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
		{
			// If the callback returns true without calling the setters, the user becomes an empty
			// string and the auth code an empty SecureString, which HasValidCredentials reports as
			// invalid.
			var tmpUser = string.Empty;
			var tmpPassword = new SecureString();
			Action<string> requestDeviceUser = x => { tmpUser = x; };
			Action<SecureString> requestDeviceAuthCode = x => { tmpPassword = x; };
			if(requestCredentials(this, requestDeviceUser, requestDeviceAuthCode))
			{
				DeviceUser = tmpUser;
				DeviceUserAuthCode = tmpPassword;
				// The setters update only the in-memory configuration; Save writes it to its file.
				if(SessionConfiguration != null)
				{
					lock(SessionConfiguration)
					{
						SessionConfiguration.Save();
					}
				}
			}
			else
			{
				// On refusal, the stored user and auth code stay as they were.
				throw new UnauthorizedAccessException();
			}
		}

		public IJournal CreateJournal()
		{
			return new Functions.OrionJournal(this);
		}

		public IFolder Snapshot(bool enlistWriters = false)
		{
			throw new System.NotSupportedException();
		}

		public void CheckConnectionState()
		{
			throw new System.NotSupportedException();
		}

		public System.Security.SecureString DeviceUserAuthCode
		{
			get
			{
				// Loaded once from the "DeviceUserAuthCode" setting through
				// ConvertToEncryptedSecureString and then cached. While no setting exists, the
				// field stays null and the lookup repeats on each read.
				if(SessionConfiguration != null && _deviceUserAuthCode == null)
				{
					lock(SessionConfiguration)
					{
						var settings = SessionConfiguration.AppSettings.Settings;
						var password = settings["DeviceUserAuthCode"];
						_deviceUserAuthCode = (password == null) ? null : password.Value.ConvertToEncryptedSecureString();
					}
				}
				return _deviceUserAuthCode;
			}
			// Writes the value through ConvertToEncryptedString, adding the key or updating it. A
			// null value changes only the field, so the stored setting remains and the getter
			// reloads it on the next read.
			private set
			{
				_deviceUserAuthCode = value;
				if(SessionConfiguration != null && _deviceUserAuthCode != null)
				{
					lock(SessionConfiguration)
					{
						var settings = SessionConfiguration.AppSettings.Settings;
						if(settings["DeviceUserAuthCode"] == null)
						{
							settings.Add("DeviceUserAuthCode", value.ConvertToEncryptedString());
						}
						else
						{
							settings["DeviceUserAuthCode"].Value = value.ConvertToEncryptedString();
						}
					}
				}
			}
		}

		/// <summary>
		/// Works like DeviceUserAuthCode, but stores the user name as plain text under
		/// "DeviceUser".
		/// </summary>
		public string DeviceUser
		{
			get
			{
				if(SessionConfiguration != null && _deviceUser == null)
				{
					lock(SessionConfiguration)
					{
						var settings = SessionConfiguration.AppSettings.Settings;
						var auth = settings["DeviceUser"];
						_deviceUser = (auth == null) ? null : auth.Value;
					}
				}
				return _deviceUser;
			}
			private set
			{
				_deviceUser = value;
				if(SessionConfiguration != null && _deviceUser != null)
				{
					lock(SessionConfiguration)
					{
						var settings = SessionConfiguration.AppSettings.Settings;
						if(settings["DeviceUser"] == null)
						{
							settings.Add("DeviceUser", value);
						}
						else
						{
							settings["DeviceUser"].Value = value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a fresh client from the current DeviceTypeUrn, Url and credentials, which
		/// disposes the previous client, then logs in. Both steps run under _syncRoot, so they
		/// cannot interleave with Logout.
		/// </summary>
		public void Login()
		{
			lock(_syncRoot)
			{
				Orion = WDOrionAPI.Orion.CreateInstanceById(DeviceTypeUrn, Url, DeviceUser, DeviceUserAuthCode.ConvertToUnsecureString(), 300000);
				Orion.Login(null);
			}
		}

		public void Logout()
		{
			lock(_syncRoot)
			{	
				if(Orion != null)
				{
					try
					{
						// Logout failures are ignored, so the client is still disposed and
						// cleared.
						Orion.Logout(null);
					}
					catch
					{
					}
					Orion = null;
				}
			}
		}

		/// <summary>
		/// Runs asyncGetHasValidCredentials on the default task scheduler.
		/// </summary>
		public Task<bool> HasValidCredentialsTask()
		{
			return Task.Factory.StartNew(() => asyncGetHasValidCredentials(this));
		}

		// Dispose routines
		private bool IsDisposed { get; set; }

		/// <summary>
		/// On the finalizer path the session is only marked disposed; the client is disposed only
		/// from Dispose().
		/// </summary>
		~OrionSession()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			// Once IsDisposed is set, repeated calls do nothing.
			if(!IsDisposed)
			{
				if(isDisposing)
				{
					// Setting Orion to null disposes the current client.
					Orion = null;
				}
				IsDisposed = true;
			}
		}

		// Plugin functions that do not accept pathString as parameter
		public WDOrionAPI.Orion Orion
		{
			// Reads and swaps happen under _syncRoot. A reference obtained earlier is disposed
			// once the property is replaced or cleared.
			get
			{
				WDOrionAPI.Orion orion;
				lock (_syncRoot)
				{
					orion = _orion;
				}
				return orion;
			}
			set
			{
				lock (_syncRoot)
				{
					if(_orion != null)
					{
						_orion.Dispose();
					}
					_orion = value;
				}
			}
		}

		// Plugin functions that accept pathString as parameter
		public IPath PathHelper
		{
			get
			{
				return this._pathHelper;
			}
		}

		public string GetParentPath(string path)
		{
			return this._pathHelper.GetParentDirectory(path);
		}

		public string GetRootedPath(string path)
		{
			// Joins BasePath and path with a backslash before OrionPath makes the result absolute.
			return PathHelper.GetAbsolutePath(PathHelper.Combine(BasePath, path, '\\'));
		}
	}
}
