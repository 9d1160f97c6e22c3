/*
 * Drives a NAS device over HTTP by overriding base Orion operations: renaming the host, setting
 * firmware auto-update, accepting the EULA, reading account-creation results, and reading or
 * writing date, time and time zones. Most calls follow one path: build a path whose query carries
 * owner and pw, pass it through GetAuthParams, get a request for URLToUseV1 from _httpHelper,
 * attach a form body with AddRequestContent, and send. Outcomes come either from the parsed
 * response object or from _httpHelper.LastHttpStatusCode, which is read after the send. The
 * _isEULAAAccepted flag is shared by AcceptEULA and IsEULAAccepted and is kept for the life of the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using WDHttpHelper;
using System.Net.NetworkInformation;

using WDLog;
using WDOrionAPI;

namespace WDOrionAPI
{
    /// <summary>
    /// Marks the class with two UPnP device type URNs through the Orion attribute; the class adds
    /// no fields and relies on base state such as _httpHelper and URLToUseV1.
    /// </summary>
    [Orion("urn:schemas-upnp-org:device:WdNAS:1")]
    [Orion("urn:schemas-upnp-org:device:WdNAS-AP2NC:1")]
    public class OrionMBL : Orion
    {
        /// <summary>
        /// Forwards everything to the base; the device user ID and auth code default to null and
        /// the timeout to 30000.
        /// </summary>
        public OrionMBL(Uri uri, string deviceUserID = null, string deviceUserAuthCode = null, int timeout = 30000 )
            : base( uri, deviceUserID, deviceUserAuthCode, timeout )
        {
            
        }

        public OrionMBL(string ipAddress, int timeout = 30000)
            : base(ipAddress, timeout)
        { 
        }

        /// <summary>
        /// Builds the request from the base class, then sends the new name and description as form
        /// content; the values go into the body form-escaped.
        /// </summary>
        public override void RenameHostname(string userName, string password, string newName, string newDescription)
        {
            HttpWebRequest request = GetRenameHostnameRequest(userName, password, newName, newDescription);

            // The keys match the machine_name and machine_desc members of DeviceDescription.
            string contentToUpload = _httpHelper.GetParameters(new Dictionary<string, string> { { "machine_name", newName }, { "machine_desc", newDescription } });
            AddRequestContent(request, contentToUpload);

            // The returned object is not used; the call is made only to send the request.
            _httpHelper.GetResponseObject(request);
        }


        public override void SetAutoUpdateFirmware(bool enabled, string adminUserName, string adminPassword, string day, string hour)
        {
            // A null or empty password is sent as an empty pw value without calling
            // EncodeToBase64; credentials go in the query string and the settings go in the body.
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> parametersToReplace = new Dictionary<string, string>();
            parametersToReplace.Add("owner", adminUserName);
            parametersToReplace.Add("pw", encodedPassword);

            string urlLastPart = string.Format("firmware_update_configuration?{0}", _httpHelper.GetParameters(parametersToReplace));
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, "PUT", true);
            // Clearing lets the dictionary be reused for the body; without it, owner and pw would
            // be written into the body as well.
            parametersToReplace.Clear();
            // The flag becomes the word enable or disable; day and hour are passed through as the
            // caller's strings.
            parametersToReplace.Add("auto_install", enabled ? "enable" : "disable");
            parametersToReplace.Add("auto_install_day", day);
            parametersToReplace.Add("auto_install_hour", hour);
            urlLastPart = _httpHelper.GetParameters(parametersToReplace);
            AddRequestContent(request, urlLastPart);

            // The outcome is taken from LastHttpStatusCode rather than from a return value, so any
            // status other than 200, even 204, ends in the exception below.
            _httpHelper.GetResponse(request, true);

            if (_httpHelper.LastHttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("Set auto firmware update to {0} - failed", enabled.ToString()));
            }
        }


        public override void AcceptEULA()
        {
            // Checking first avoids a second POST once acceptance is known, whether from the cache
            // or from the device.
            if ( IsEULAAccepted() )
                return;
           
            string urlLastPart = "eula_acceptance";
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, "POST", true);
            string contentToUpload = "accepted=yes";

            AddRequestContent(request, contentToUpload);

            _httpHelper.GetResponseObject(request);
            // If the send throws, this line is not reached and the cache stays false, so a later
            // call tries again.
            _isEULAAAccepted = true;
        }

        /// <summary>
        /// Returns the cached flag when it is already true. Otherwise it asks the device and sets
        /// the cache only when the answer's Accepted value passes IsYes. A false result is never
        /// cached, so each call made while the EULA is unaccepted sends a request.
        /// </summary>
        protected bool IsEULAAccepted()
        {
            if ( _isEULAAAccepted )
                return true;

            string urlLastPart = "eula_acceptance";
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, null, true);
            // NotFound is passed as a status to ignore; when no object comes back, the method
            // returns the current cache, which is false at that point.
            Serializable.EulaAcceptance response = _httpHelper.GetResponseObject(request, typeof(Serializable.EulaAcceptance), new HttpStatusCode[] { HttpStatusCode.NotFound }) as Serializable.EulaAcceptance;

            if (response != null)
            {
                if (IsYes(response.Accepted))
                {
                    _isEULAAAccepted = true;
                }
            }

            return _isEULAAAccepted;
        }

        /// <summary>
        /// The XML result is not used; the outcome comes from LastHttpStatusCode. 403, which is
        /// passed as a status to ignore, gives AccountAlreadyExists, 201 gives NewAccountCreated,
        /// and any other status, including 200, gives AccountCreationFailed.
        /// </summary>
        protected override CreateRemoteUserAccountResult GetResponseForCreateWD2goDeviceUser(HttpWebRequest request)
        {
            HttpStatusCode[] statusToIgnore = new HttpStatusCode[] { HttpStatusCode.Forbidden };
            _httpHelper.GetResponseXmlDocument(request, statusToIgnore);
            
            if (_httpHelper.LastHttpStatusCode == HttpStatusCode.Forbidden)
                return CreateRemoteUserAccountResult.AccountAlreadyExists;
            else if (_httpHelper.LastHttpStatusCode == HttpStatusCode.Created)
                return CreateRemoteUserAccountResult.NewAccountCreated;

            return CreateRemoteUserAccountResult.AccountCreationFailed;
        }

        public override Serializable.DateTimeConfiguration GetDateTimeConfiguration(string adminUserName, string adminPassword)
        {
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> parametersToReplace = new Dictionary<string, string>();
            parametersToReplace.Add("owner", adminUserName);
            parametersToReplace.Add("pw", encodedPassword);

            string urlLastPart = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(parametersToReplace));
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, null, true);
            Serializable.DateTimeConfiguration response = _httpHelper.GetResponseObject(request, typeof(Serializable.DateTimeConfiguration)) as Serializable.DateTimeConfiguration;
            // The device's word is mapped ignoring case: "on" or "ON" gives RESULT_STATUS_TRUE,
            // while "off", null or any other text gives "false".
            response.NtpService = string.Compare(response.NtpService, "on", true) == 0 ? RESULT_STATUS_TRUE : "false"; 
            return response;
        }

        public override void SetDateTimeConfiguration(Serializable.DateTimeConfiguration dateTimeConfig, string adminUserName, string adminPassword)
        {
            // Reverses the mapping from GetDateTimeConfiguration and writes the result into the
            // caller's object. A value equal to RESULT_STATUS_TRUE, ignoring case, becomes "on";
            // anything else becomes "off".
            dateTimeConfig.NtpService = string.Compare(dateTimeConfig.NtpService, RESULT_STATUS_TRUE, true) == 0 ? "on" : "off";
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> parametersToReplace = new Dictionary<string, string>();
            parametersToReplace.Add("owner", adminUserName);
            parametersToReplace.Add("pw", encodedPassword);

            string urlLastPart = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(parametersToReplace));
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, "PUT", true);
            // Cleared so that owner and pw stay in the query and are not repeated in the body.
            parametersToReplace.Clear();
            parametersToReplace.Add("datetime", dateTimeConfig.DateTime);
            parametersToReplace.Add("ntpservice", dateTimeConfig.NtpService);
            parametersToReplace.Add("ntpsrv0", dateTimeConfig.NtpServer0);
            parametersToReplace.Add("ntpsrv1", dateTimeConfig.NtpServer1);
            parametersToReplace.Add("ntpsrv_user", dateTimeConfig.NtpServerUser);

            // time_zone_name is sent only when it is set, so a null or empty zone is left out; the
            // other five fields are always added as they are.
            if ( !string.IsNullOrEmpty( dateTimeConfig.TimeZoneName ))
                parametersToReplace.Add("time_zone_name", dateTimeConfig.TimeZoneName);
            urlLastPart = _httpHelper.GetParameters(parametersToReplace);
            AddRequestContent(request, urlLastPart);

            // Unlike SetAutoUpdateFirmware, no status check follows this send.
            _httpHelper.GetResponse(request, true);
        }

        /// <summary>
        /// Uses the same owner and pw query as the date and time calls, and returns the time_zones
        /// answer parsed into TimeZones.
        /// </summary>
        public override Serializable.TimeZones GetTimeZones(string adminUserName, string adminPassword)
        {
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> parametersToReplace = new Dictionary<string, string>();
            parametersToReplace.Add("owner", adminUserName);
            parametersToReplace.Add("pw", encodedPassword);

            string urlLastPart = string.Format("time_zones?{0}", _httpHelper.GetParameters(parametersToReplace));
            urlLastPart = GetAuthParams(urlLastPart, false);
            HttpWebRequest request = _httpHelper.GetRequest(URLToUseV1, urlLastPart, null, true);
            return _httpHelper.GetResponseObject(request, typeof(Serializable.TimeZones)) as Serializable.TimeZones;
        }


    }
}
