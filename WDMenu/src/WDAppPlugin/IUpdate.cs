/*
 * Contract for checking whether a newer version exists and for showing an update dialog.
 */
namespace WDAppPlugin
{
	public interface IUpdate : IPropertyBag
	{
		bool IsUpdateAvailable(string swid, string version, out string availableVersion);
		void PresentUpdateDialog(string title, string swid, string version);
	}
}
