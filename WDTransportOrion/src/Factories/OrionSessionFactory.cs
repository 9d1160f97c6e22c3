/*
 * Exported through MEF as an ISessionFactory whose metadata pattern matches paths such as
 * "orion:dev/share", case-insensitively. It builds an OrionSession and attaches a session
 * configuration when a config path is given.
 */
using System.ComponentModel.Composition;

using WDTransport.Factories;
using WDTransport.Helpers;

namespace WDTransportOrion.Factories
{
	[Export(typeof(ISessionFactory))]
	[ExportMetadata("TransportType", "^(?i)(orion:){1}\\w+[\\\\|/]+.*$")]
	public class OrionSessionFactory : ISessionFactory
	{
		public ISession CreateSession(string path, string configPath)
		{
			// Create an OrionSession object
			var session = CreateSession(path);

			// Initialize SessionConfiguration if set (used to store deviceUserAuthCode)
			if (!string.IsNullOrEmpty(configPath))
			{
				session.SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, session);
			}
			return session;
		}
		/// <summary>
		/// Virtual, so a subclass can return a derived session while keeping the configuration
		/// step.
		/// </summary>
		public virtual OrionSession CreateSession(string path)
		{
			return new OrionSession(path);
		}
	}
}
