/*
 * Contract for a status entry that adds progress values, an expanded flag and a capped list of
 * recent changes.
 */
using System.Collections.Generic;

namespace WDMenu.Functions
{
	public interface IMenuStatus : IMenuOption, IMenuItem, WDAppPlugin.IPropertyBag
	{
		IEnumerable<IRecentlyChanged> RecentlyChanged { get; }
		long? Progress { get; set; }
		long? ProgressMax { get; set; }
		bool IsExpanded { get; set; }

		short RecentlyChangedMax { get; set; }

		void PushRecentlyChanged(IRecentlyChanged item);
	}
}
