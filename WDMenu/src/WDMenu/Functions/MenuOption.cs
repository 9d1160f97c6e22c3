/*
 * Bindable menu entry: each property setter stores its value and raises a change notification from
 * ObservableObject so that bound views refresh. The constructor sets defaults (enabled and
 * visible) and copies the given children into a new list; MenuStatus builds on this class.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;

using MVVM;
using WDAppPlugin;

namespace WDMenu.Functions
{
    public class MenuOption : ObservableObject, IMenuOption
    {
        /// <summary>
        /// The width limits default to 1 and 600 until a caller sets them; null is also accepted.
        /// </summary>
        private double? _MinWidth = 1;
		public double? MinWidth { get { return _MinWidth; } set { _MinWidth = value; NotifyPropertyChanged(() => MinWidth); } }

		private double? _MaxWidth = 600;
		public double? MaxWidth { get { return _MaxWidth; } set { _MaxWidth = value; NotifyPropertyChanged(() => MaxWidth); } }

		public object Tag { get; set; }

		private bool? _isVisible;
		public bool? IsVisible { get { return _isVisible; } set { _isVisible = value; NotifyPropertyChanged(() => IsVisible); } }

		private bool _isEnabled;
		public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; NotifyPropertyChanged(() => IsEnabled); } }

		
		protected string _text;		
		/// <summary>
		/// The text that will displayed in the menu.
		/// </summary>
		public virtual string Text
		{			
			get { return _text; }
			set { _text = value; NotifyPropertyChanged(() => Text); }
		}

        protected Uri _iconUri;
		/// <summary>
		/// Icon to be displayed next to the text in the menu.
		/// </summary>
		public Uri IconUri { 
			get { return _iconUri; } 
			set { 
				// Notifies only on a real change, as judged by object.Equals, and uses the
				// dispatcher variant of the notification, unlike most other setters here.
				if (!object.Equals(_iconUri, value)) 
				{
					_iconUri = value;
					DispatcherNotifyPropertyChanged(() => IconUri); 
				}
			} 
		}

		private List<IMenuItem> _children;
		/// <summary>
		/// List of sub-menus (IMenuItem).
		/// </summary>
		public List<IMenuItem> Children { get { return _children; } set { _children = value; NotifyPropertyChanged(() => Children); } }

		
		/// <summary>
		/// Command to call in the ViewModel.
		/// </summary>
		public ICommand Command { get; set; }
		/// <summary>
		/// Parameters for the command.
		/// </summary>
		public object CommandParameter { get { return _commandParameter; } set { _commandParameter = value; NotifyPropertyChanged(() => CommandParameter); } }
        private object _commandParameter;

        public MenuOption(string text, IEnumerable<IMenuItem> children = null, object tag = null)
        {
			IsEnabled = true;
            // Goes through the virtual property, so an override's setter runs during construction.
            Text = text;

            // A null argument becomes an empty list, so Children is never null right after
            // construction.
            if (children == null)
                children = Enumerable.Empty<IMenuItem>();

            // The copy means later changes to the caller's sequence do not affect this menu.
            Children = new List<IMenuItem>(children);
			Tag = tag;
			IsVisible = true;
		}

		/// <summary>
		/// Left null here; only a derived class can assign it.
		/// </summary>
		public Dictionary<string, string> PropertyBag { get; protected set; }
    }
}
