/*
 * Exports a blacklist plugin for "orion:" paths and offers one shared blacklist, fetched from
 * BlacklistFactory by a fixed key on first use and then reused; each instance reads its settings
 * from OrionBlacklist.xml in the plugins folder.
 */
using System.ComponentModel.Composition;
using System.IO;
using WDTransport.Factories;
using WDTransport.Helpers;

namespace WDTransportOrion.Factories
{
	[Export(typeof(IBlacklist))]
	[ExportMetadata("BlacklistType", "^(?i)(orion:){1}\\w+[\\\\|/]+.*$")]
	public class OrionBlacklist : BaseBlacklist
	{
		public static string BlacklistType = "orion:12345678123412341234123456789abc\\orion\\";
		/// <summary>
		/// Resolved through the factory on first access and cached in instance after that.
		/// </summary>
		public static IBlacklist Blacklist
		{
			get {
				if (instance == null) {
					// A null result is not cached, so the factory is asked again on the next read.
					instance = BlacklistFactory.GetBlacklist(BlacklistType);
				}
				return instance;
			}
		}
		public static IBlacklist instance = null;

		public OrionBlacklist()
		{
			_configPath = Path.Combine(BasePath.PluginsPath, "OrionBlacklist.xml");
			Init();
		}
	}
}
