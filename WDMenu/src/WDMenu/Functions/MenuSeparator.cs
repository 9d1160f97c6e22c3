/*
 * Bindable separator entry that carries only visibility, width limits and a tag; it has no text or
 * command and starts out visible.
 */
using System.Collections.Generic;
using MVVM;
using WDAppPlugin;

namespace WDMenu.Functions
{
	/// <summary>
	/// Separator in a menu
	/// </summary>
	public class MenuSeparator : ObservableObject, IMenuSeparator
	{
		/// <summary>
		/// Uses the same width defaults of 1 and 600 as MenuOption.
		/// </summary>
		private double? _MinWidth = 1;
		public double? MinWidth { get { return _MinWidth; } set { _MinWidth = value; NotifyPropertyChanged(() => MinWidth); } }

		private double? _MaxWidth = 600;
		public double? MaxWidth { get { return _MaxWidth; } set { _MaxWidth = value; NotifyPropertyChanged(() => MaxWidth); } }

		public object Tag { get; set; }

		private bool? _isVisible;
		public bool? IsVisible { get { return _isVisible; } set { _isVisible = value; NotifyPropertyChanged(() => IsVisible); } }


		public MenuSeparator()
		{
			IsVisible = true;
		}

		/// <summary>
		/// Stays null unless a derived class assigns it.
		/// </summary>
		public Dictionary<string, string> PropertyBag { get; protected set; }
	}
}
