using System;
using System.Windows.Input;
using MVVM;

using System.Collections.Generic;

namespace WDMenu.Functions
{
	/// <summary>
	/// One entry in a status item's recent-changes list.
	/// </summary>
	public class RecentlyChanged : ObservableObject, IRecentlyChanged
	{
		/// <summary>
		/// The text that will displayed in the menu.
		/// </summary>
		protected string _text;

		public virtual string Text
		{
			get { return _text; }
			set { _text = value; NotifyPropertyChanged(() => Text); }
		}

		protected Uri _iconUri;
		/// <summary>
		/// Icon to be displayed next to the text in the menu.
		/// </summary>
		public Uri IconUri
		{
			get { return _iconUri; }
			set
			{
				// Notifies only when the value really changes, marshalled through the dispatcher.
				if (!object.Equals(_iconUri, value))
				{
					_iconUri = value;
					DispatcherNotifyPropertyChanged(() => IconUri);
				}
			}
		}

		protected DateTime _changed;
		/// <summary>
		/// Time of the change.
		/// </summary>
		public DateTime Changed
		{
			get { return _changed; }
			set
			{
				_changed = value;
				// Always notifies, even when the same time is set again.
				DispatcherNotifyPropertyChanged(() => Changed);
			}
		}

		private bool _isShareVisible;
		public bool IsShareVisible { get { return _isShareVisible; } set { _isShareVisible = value; DispatcherNotifyPropertyChanged(() => IsShareVisible); } }

		private bool _isDeleted;
		/// <summary>
		/// IsNotDeleted is derived, so both names are raised to keep bindings on either in step.
		/// </summary>
		public bool IsDeleted { get { return _isDeleted; } set { _isDeleted = value; DispatcherNotifyPropertyChanged(() => IsDeleted); DispatcherNotifyPropertyChanged(() => IsNotDeleted); } }
		public bool IsNotDeleted { get { return !IsDeleted; } }

		/// <summary>
		/// Command to call in the ViewModel.
		/// </summary>
		public ICommand CommandOpen { get; set; }
		/// <summary>
		/// Parameters for the command.
		/// </summary>
		private object _commandOpenParameter;
		/// <summary>
		/// MenuStatus uses this value as the duplicate key when items are pushed.
		/// </summary>
		public object CommandOpenParameter { get { return _commandOpenParameter; } set { _commandOpenParameter = value; NotifyPropertyChanged(() => CommandOpenParameter); } }

		/// <summary>
		/// Command to call in the ViewModel.
		/// </summary>
		public ICommand CommandShare { get; set; }
		/// <summary>
		/// Parameters for the command.
		/// </summary>
		private object _commandShareParameter;
		public object CommandShareParameter { get { return _commandShareParameter; } set { _commandShareParameter = value; NotifyPropertyChanged(() => CommandShareParameter); } }

		/// <summary>
		/// Left null unless a subclass assigns it.
		/// </summary>
		public Dictionary<string, string> PropertyBag { get; protected set; }
	}
}
