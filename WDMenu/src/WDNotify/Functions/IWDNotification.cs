using System;
using WDAppPlugin;

namespace WDNotify.Functions
{
	/// <summary>
	/// Icon shown in the tray balloon; None means no icon.
	/// </summary>
	public enum BalloonTipIcon
	{
		None,	
		Info,	
		Warning,	
		Error	
	}

	public interface IWDNotification : IPropertyBag, IDisposable
	{
		/// <summary>
		/// Application this notification was sent from.
		/// </summary>
		string AppName { get; }

		/// <summary>
		/// Category and Type are free strings defined by each plugin.
		/// </summary>
		string Category { get; }

		string Type { get; }

		/// <summary>
		/// Internal unique ID of this notification.
		/// </summary>
		string ID { get; }

		/// <summary>
		/// The title of this notification that will be displayed to the user.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// A description of this notification that will be displayed to the user.
		/// </summary>
		string Description { get; }

		/// <summary>
		/// An image of this notification that will be displayed to the user.
		/// </summary>
		Uri NotificationImage { get; }

		BalloonTipIcon BalloonTipIcon { get; }

		/// <summary>
		/// Kept as a string, so its colour format is agreed between the plugin and the host.
		/// </summary>
		string Color { get; }

		DateTime Time { get; }

		bool IsEnabled { get; }

		bool IsVisible { get; }

		/// <summary>
		/// Indicates whether the notification should be kept rather than dropped once shown.
		/// </summary>
		bool Persist { get; }

		/// <summary>
		/// Action that may be invoked for this notification.
		/// </summary>
		IWDNotificationAction Action { get; }
	}

	/// <summary>
	/// Action attached to a notification; it is disposable, so whoever owns the notification should
	/// release it too.
	/// </summary>
	public interface IWDNotificationAction : IPropertyBag, IDisposable
	{
		/// <summary>
		/// Free string chosen by the plugin, separate from the notification's own Type.
		/// </summary>
		string Type { get; }
		
		/// <summary>
		/// Internal unique ID of this notification.
		/// </summary>
		string ID { get; }
		
		/// <summary>
		/// The title of this notification that will be displayed to the user.
		/// </summary>
		string Name { get; }


		/// <summary>
		/// A description of this notification that will be displayed to the user.
		/// </summary>
		string Description { get; }
	
		/// <summary>
		/// Execute the action represented by this notification.
		/// </summary>
		void DoAction();
	}
}
