using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

using WDNotify.Functions;
using WDAppPlugin;

namespace WDNotify.Factories
{
	/// <summary>
	/// Plugins call this once per notification they produce, possibly from a background thread.
	/// </summary>
	public delegate void NotifyHandler(IWDNotification notification);

	/// <summary>
    /// Interface for each notification callback provider
    /// </summary>
	[InheritedExport(typeof(IWDNotify))]
	public interface IWDNotify : IPropertyBag, IDisposable
	{
		string AppName { get; }
		/// <summary>
		/// Should be one of the values from GetSupportedLocales.
		/// </summary>
		string Locale { get; set; }
		string[] GetSupportedLocales();

		/// <summary>
        /// Request to the plugin to notify. If a notification is available then the callback should be called.
        /// 
        /// It is also possible that the plugin is polling internally, in that case the plugin should cancel the request 
        /// if cancellationToken has requested cancellation and then exit.
        /// </summary>
        /// <param name="callback">Callback to call when a new notification is available</param>
        /// <param name="cancellationToken">CancellationToken to cancel the request</param>
		Task Notify(NotifyHandler callback, CancellationToken cancellationToken);
		/// <summary>
		/// Same contract as Notify, with the same callback and cancellation handling, for update
		/// notifications.
		/// </summary>
		Task NotifyUpdate(NotifyHandler callback, CancellationToken cancellationToken);

		/// <summary>
		/// May return null when the id is unknown to the plugin.
		/// </summary>
		IWDNotification GetNotification(string id);

		/// <summary>
		/// Receives raw parameters passed in from outside the app; their format is up to each
		/// plugin.
		/// </summary>
		void ExternalNotification(string[] parameters);

		/// <summary>
        /// Informs the notify plugin that a notification has been removed.
        /// </summary>
        /// <param name="notification">Notification that was removed.</param>
		void NotificationRemoved(IWDNotification notification);
	}
}
