namespace WDTransportOrion.Factories
{
	/// <summary>
	/// Where and as whom to reach a device.
	/// </summary>
	public interface ICredentials
	{
	}
}
