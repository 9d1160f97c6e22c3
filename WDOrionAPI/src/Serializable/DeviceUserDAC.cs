/*
 * Contract for a device_user record carrying id, auth, dac and dac_expiration strings, plus an
 * internal wrapper for the device_user member; neither class sets Namespace or Order.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
	[Serializable]
	[DataContract(Name = "device_user")]
	public class DeviceUserDAC
	{
		[DataMember(Name = "device_user_id")]
		public string DeviceUserId { get; set; }

		[DataMember(Name = "device_user_auth")]
		public string DeviceUserAuth { get; set; }

		[DataMember(Name = "dac")]
		public string Dac { get; set; }

        [DataMember(Name = "dac_expiration")]
		public string DacExpiration { get; set; }
	}

	[Serializable]
	[DataContract]
	internal class DeviceUserDACRoot
	{
		[DataMember(Name = "device_user")]
		public DeviceUserDAC DeviceUserDAC { get; set; }
	}
}
