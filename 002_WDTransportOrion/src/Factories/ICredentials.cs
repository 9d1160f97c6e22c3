namespace WDTransportOrion.Factories
{
	/// <summary>
	/// Where and as whom to reach a device.
	/// </summary>
	public interface ICredentials
	{
		string UserName { get; set; }

		string Password { get; set; }

		string IpAddress { get; set; }

		string PortNumber { get; set; }
	}
}
