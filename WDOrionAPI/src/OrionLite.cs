/*
 * Fetches a device's system information with one plain HTTP GET to its system_information REST
 * path and parses the XML reply into SystemInformation. DoWebRequest reports the status, an
 * exception flag and the body through out parameters, and GetSystemInformation decides from them
 * whether to parse. Every failure ends in a null result instead of an exception. OrionLiteFactory
 * creates instances carrying its Logger and RestCallTimeout.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using WDLog;
using WDOrionAPI.Serializable;

namespace WDOrionAPI
{
    /// <summary>
    /// Interface to a device; creates device properties object.
    /// </summary>
    public class OrionLite : IOrion, IDisposable
    {
        public OrionLite(string deviceIpAddress)
        {
            DeviceIPAddress = deviceIpAddress;
        }

        public Logger Logger { get; set; }
        /// <summary>
        /// Passed to HttpWebRequest.Timeout, so it is in milliseconds; it stays 0 unless set,
        /// because the constructor does not assign it.
        /// </summary>
        public int Timeout { get; set; }
        public string DeviceIPAddress { get; set; }

        public SystemInformation GetSystemInformation()
        {
            SystemInformation response = null;
            HttpStatusCode status = HttpStatusCode.Unused;
            bool exception = false;
            string responseString = "";

            Log(DeviceIPAddress, "WDOrionAPI.OrionaLite.GetSystemInformation");

            try
            {
                string restCall = "http://" + DeviceIPAddress + "/api/1.0/rest/system_information";
                DoWebRequest(restCall, out status, out exception, out responseString);

                // GetResponse throws for error HTTP statuses, so those arrive here as
                // exception=true and null is returned.
                if (!exception)
                {
                    // Unused is DoWebRequest's starting value; other success codes such as 204
                    // skip parsing and return null.
                    if (status == HttpStatusCode.OK || status == HttpStatusCode.Unused)
                    {
                        response = GetResponseAsSystemInformation(responseString);

                        if (response == null)
                            Log("Returned null, device at " + DeviceIPAddress + " is probably not a known DALMEVIA type.", "WDOrionAPI.OrionaLite.GetSystemInformation");
                        else
                            Log(DeviceIPAddress + " " + response.ModelNumber + " " + response.ModelName, "WDOrionAPI.OrionaLite.GetSystemInformation");
                    }
                }
            }
            catch { }

            return response;
        }

        public void Dispose()
        {
        }


        #region helper methods
        SystemInformation GetResponseAsSystemInformation(string response)
        {
            SystemInformation systemInformation = null;
            // A body without the system_information tag returns null unparsed; malformed XML that
            // contains the tag throws from ReadObject and is caught in GetSystemInformation.
            if (response.Contains("<system_information>"))
            {
                using (System.IO.StringReader sr = new System.IO.StringReader(response))
                {
                    // DTDs are ignored and no resolver is set, so document type declarations and
                    // external entities are not processed.
                    using (XmlReader xmlReader = new XmlTextReader(sr) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })
                    {
                        DataContractSerializer dataContract = new DataContractSerializer(typeof(SystemInformation));
                        systemInformation = dataContract.ReadObject(xmlReader) as SystemInformation;
                        xmlReader.Close();
                        sr.Close();
                    }
                }
            }

            return systemInformation;
        }

        /// <summary>
        /// Deal with exceptions here
        /// </summary>
        void DoWebRequest(string url, out HttpStatusCode status, out bool exception, out string response)
        {
            // The outs are set first so every path, failures included, leaves them defined.
            status = HttpStatusCode.Unused;
            exception = false;
            response = string.Empty;
            HttpWebRequest request = null;
            HttpWebResponse httpResponse = null;

            try
            {
                Uri uri = new Uri(url);
                request = (HttpWebRequest)HttpWebRequest.Create(uri);
                request.Timeout = Timeout;

                httpResponse = (HttpWebResponse)request.GetResponse();
                // If reading the body throws after this, status keeps the real code but exception
                // is set, and the caller checks exception first.
                status = httpResponse.StatusCode;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch
            {
                exception = true;
                Log("Threw an exception", "WDOrionAPI.OrionLite.DoWebRequest");
            }
            finally
            {
                // Closing in finally releases the response both on success and when reading the
                // body fails.
                if (httpResponse != null)
                    httpResponse.Close();
            }
        }


        #region logging
        void Log(string message, string location)
        {
            // Messages are dropped while no Logger is assigned.
            if (Logger != null)
                Logger.Log(message, location);
        }
        #endregion
        #endregion
    }

    public class OrionLiteFactory : IOrionFactory
    {
        public Logger Logger { get; set; }
        public int RestCallTimeout { get; set; }

        /// <summary>
        /// Each instance copies the factory's current Logger and RestCallTimeout, so later changes
        /// to the factory leave existing instances unchanged.
        /// </summary>
        public IOrion Create(string ipAddress)
        {
            return new OrionLite(ipAddress)
            {
                Logger = Logger,
                Timeout = RestCallTimeout
            };
        }
    }
}
