/*
 * Contract for a clickable menu entry with text, an icon, child items, and a command with its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using WDAppPlugin;

namespace WDMenu.Functions
{
    public interface IMenuOption : IMenuItem, IPropertyBag
    {
        bool IsEnabled { get; set; }
        string Text { get; set; }
		Uri IconUri { get; set; }
		List<IMenuItem> Children { get; set; }

		ICommand Command { get; }
		object CommandParameter { get; set; }
    }
}
