using System;
using System.Globalization;

namespace WDAppPlugin
{
	/// <summary>
	/// 
	/// Usage for the host application (using Json.NET):
	/// 
	///  using System.Collections.Specialized;
	///  
	///  NameValueCollection _localeSettings = new NameValueCollection();
	///  _localeSettings["common.localeFolder"] = Path.Combine(Settings.LocalizationPath, Settings.CommonLocaleFolder);
	///  _localeSettings["common.localeAppFolder"] = Settings.CommonLocaleAppFolder;
	///  _localeSettings["common.localeCulture"] = Settings.CommonLocaleAppCulture;
	///  _localeSettings["common.localeInitialTres"] = String.Join(";", Settings.CommonLocaleAppInitialTM.ToArray());
	/// 
	///  LocaleFactory.CreateLocaleFunc = (settings) =>
	///  {
	///      return new JsonLocale(settings);
	///  };
	///  
	///	 ILocale localeLoader = LocaleFactory.CreateLocale(_localeSettings);
	/// </summary>
	public interface ILocale : IPropertyBag
	{
		/// <summary>
		/// Folders and file path come from the settings the host passes to LocaleFactory, for
		/// example the keys common.localeFolder and common.localeAppFolder.
		/// </summary>
		string CommonLocaleFolder { get; }
		string CommonLocaleAppFolder { get;  }
		string CommonLocaleAppFilePath { get;  }
		string CommonLocaleAppCultureFolder { get; }		
		/// <summary>
		/// Settable; changing it is expected to change CultureFolder and the lookups that follow.
		/// </summary>
		string CultureName { get; set; }		
		string CultureFolder { get; }		
		string ThreeLetterCode { get; }		
		string GetCultureName(string name);
		string ConvertThreeLetterWindowsLanguageName(string name);
		CultureInfo[] GetCultures();		
		string FontFamily { get; }		
		/// <summary>
		/// appName keys a separate string table, so the same tuid can differ per app; "Default" is
		/// used when none is given.
		/// </summary>
		bool AddLocaleFromXmlString(string tmxXml, string appName = "Default");		
		bool AddLocaleFromXmlFile(string tmxXml, string appName = "Default");		
		int UserGeoID { get; }		
		string FriendlyCountryName { get; }		
		/// <summary>
		/// Tells whether the most recent LookupString call found its key, so callers check it right
		/// after the lookup.
		/// </summary>
		bool IsLastKeyFound { get; }		
		string LookupString(string tuid, string appName = "Default");
		/// <summary>
		/// Looks up in an explicit locale instead of the current CultureName.
		/// </summary>
		string LookupString(string tuid, string locale, string appName = "Default");
	}
}
