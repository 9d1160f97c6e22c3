/*
 * Discovers IWDMenu plugins with MEF and keeps them in one shared instance. The static constructor
 * runs before the type is first used, catalogs the Plugins folder and each of its direct
 * subfolders, and fills the shared instance from a composition container; Menus then returns that
 * list.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace WDMenu.Factories
{
	public class WDContextMenuFactory : IDisposable
	{
		[ImportMany("IWDMenu")]
		private IEnumerable<IWDMenu> _menus;

		private static WDContextMenuFactory MenuFactory;

		public void Dispose()
		{
			MenuFactory = null;
			_menus = null;
		}

		static WDContextMenuFactory()
		{
			var catalog = new AggregateCatalog
							(
								new DirectoryCatalog(BasePath.PluginsPath)
							);

			// Only one level deep: folders nested inside a subfolder are not scanned. If Plugins
			// is missing, this throws and surfaces as TypeInitializationException.
			string[] subDirectories = Directory.GetDirectories(BasePath.PluginsPath);
			foreach (string path in subDirectories)
			{
				catalog.Catalogs.Add(new DirectoryCatalog(path));
			}

			var container = new CompositionContainer(catalog);
			MenuFactory = new WDContextMenuFactory { 
				_menus = container.GetExportedValues<IWDMenu>()
			};
		}

		public static IEnumerable<IWDMenu> Menus { get { return MenuFactory._menus; } }
	}
}
