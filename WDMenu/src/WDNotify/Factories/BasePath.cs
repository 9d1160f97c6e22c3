/*
 * Resolves the Plugins folder next to the assembly that contains this class and caches it; an
 * empty cached value triggers the lookup.
 */
using System.Reflection;
using System.IO;

namespace WDNotify.Factories
{
	public class BasePath
	{
		private static string _pluginsPath = string.Empty;
		public static string PluginsPath
		{
			get
			{
				if (string.IsNullOrEmpty(_pluginsPath))
				{
					var thisExe = System.Reflection.Assembly.GetExecutingAssembly();
					_pluginsPath = Path.Combine(Path.GetDirectoryName(thisExe.Location), "Plugins");
				}
				return _pluginsPath;
			}
		}
	}
}
