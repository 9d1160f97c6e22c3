/*
 * Resolves the Plugins folder beside the assembly that contains this class, and caches it after
 * the first lookup.
 */
using System.IO;
using System.Reflection;

namespace WDMenu.Factories
{
    public class BasePath
	{
		private static string _pluginsPath = string.Empty;
		public static string PluginsPath
		{
			get
			{
				// An empty cache triggers the lookup; for example, an assembly in folder App gives
				// App\Plugins.
				if (string.IsNullOrEmpty(_pluginsPath))
				{
					Assembly thisExe = Assembly.GetExecutingAssembly();
					_pluginsPath = Path.Combine(Path.GetDirectoryName(thisExe.Location), "Plugins");
				}
				return _pluginsPath;
			}
		}
	}
}
