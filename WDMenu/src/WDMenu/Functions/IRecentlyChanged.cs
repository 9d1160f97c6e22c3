/*
 * Contract for one recent-change entry under a status menu, with open and share commands and a
 * deleted flag whose inverse is exposed as its own property.
 */
using System;
using System.Windows.Input;
using WDAppPlugin;

namespace WDMenu.Functions
{
	public interface IRecentlyChanged : IPropertyBag
	{
		string Text { get; set; }
		Uri IconUri { get; set; }
		DateTime Changed { get; set; }
		object CommandOpenParameter { get; set; }
		ICommand CommandOpen { get; }
		object CommandShareParameter { get; set; }

		ICommand CommandShare { get; }
		bool IsShareVisible { get; set; }
		bool IsDeleted { get; set; }
		bool IsNotDeleted { get; }
	}
}
