using System.Windows;
using WDLocale;

namespace MVVM.Services
{
    /// <summary>
    /// Message boxes of the view models; their text is looked up in the loaded locale tables.
    /// </summary>
    public static class DialogService
    {
        public static void ShowError(string localeKey)
        {
            MessageBox.Show(LocaleMgr.LookupString(localeKey), LocaleMgr.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
