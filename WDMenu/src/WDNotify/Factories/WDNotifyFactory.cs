/*
 * Discovers IWDNotify plugins with MEF and holds them in one shared static instance. The static
 * constructor catalogs the Plugins folder and each of its direct subfolders, then fills that
 * instance from a composition container; GetPlugins returns its list.
 */
using System.IO;
using System.Collections.Generic;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using WDNotify.Functions;

namespace WDNotify.Factories
{
	public class WDNotifyFactory
	{
		static WDNotifyFactory NotifyFactory;
 
		[ImportMany("IWDNotify")]
		public IEnumerable<IWDNotify> NotifyPlugins { get; set; }
		
		/// <summary>
		/// Clears both the shared static instance and this instance's plugin list.
		/// </summary>
		public void Dispose()
		{
			NotifyFactory = null;
			NotifyPlugins = null;
		}

		static WDNotifyFactory()
		{
			var catalog =
				new AggregateCatalog
					(
						new DirectoryCatalog(BasePath.PluginsPath)
					);

            // Only direct subfolders are added, so deeper folders are not scanned, and a missing
            // Plugins folder makes this lookup throw during type initialization.
            string[] subDirectories = Directory.GetDirectories(BasePath.PluginsPath);
			foreach (string path in subDirectories)
			{
				catalog.Catalogs.Add(new DirectoryCatalog(path));
			}


			var container = new CompositionContainer(catalog);
			NotifyFactory = new WDNotifyFactory { 
				NotifyPlugins = container.GetExportedValues<IWDNotify>() 
			};
		}

		/// <summary>
		/// Access the plugins that should return notifications.
		/// </summary>
		public static IEnumerable<IWDNotify> GetPlugins()
		{
			return NotifyFactory.NotifyPlugins;
		}
	}
}
