/*
 * Plugin contract for a context menu that an application contributes; InheritedExport makes MEF
 * export every implementing class under the IWDMenu type.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System;
using System.Threading;

using WDMenu.Functions;
using WDAppPlugin;

namespace WDMenu.Factories
{
	[InheritedExport(typeof(IWDMenu))]
	public interface IWDMenu : IPropertyBag, IDisposable
	{
		string AppName { get; }
		IEnumerable<IMenuItem> MenuItems { get; }

		void DoDefaultAction();
		/// <summary>
		/// An AutoResetEvent releases one waiting thread for each Set and then resets itself.
		/// </summary>
		AutoResetEvent MenuChanged { get; }

		string LaunchCommandArgument { get; }
	}
}
