/*
 * Holds a user name, password, IP address and port number, each as a plain settable string.
 */
namespace WDTransportOrion.Factories
{
	public class OrionCredentials : ICredentials
	{
		public string UserName
		{
			get;
			set;
		}

		public string Password
		{
			get;
			set;
		}

		public string IpAddress
		{
			get;
			set;
		}

		public string PortNumber
		{
			get;
			set;
		}
	}
}
