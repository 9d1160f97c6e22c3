using System;
using System.ComponentModel.Composition;

namespace WDAppPlugin
{
	/// <summary>
	/// Plugin foundation for application plugins
	/// </summary>
	[InheritedExport(typeof(IAppPlugin))]
	public interface IAppPlugin : IPropertyBag, IDisposable
	{
		/// <summary>
		/// Standard startup interface that will be called after successfully loading the AppPlugin.
		/// </summary>
		void Start();
		/// <summary>
		/// Standard shutdown interface that will be called when closing the AppPlugin before releasing.
		/// </summary>
		void Stop();
	}
}
