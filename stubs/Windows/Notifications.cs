/*
 * Stand-in for the Windows Runtime toast API (Windows.UI.Notifications and the TypedEventHandler of
 * Windows.Foundation) on hosts without a notification platform. A notifier reports that toasts are
 * not enabled for the application; a toast shown anyway is not displayed and raises Failed.
 */
using Windows.Data.Xml.Dom;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Notifications
{
    using Windows.Foundation;

    public enum NotificationSetting
    {
        Enabled = 0,
        DisabledForApplication = 1,
        DisabledForUser = 2,
        DisabledByGroupPolicy = 3,
        DisabledByManifest = 4
    }

    public sealed class ToastDismissedEventArgs
    {
    }

    public sealed class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception errorCode) => ErrorCode = errorCode;

        /// <summary>Why the toast could not be shown.</summary>
        public Exception ErrorCode { get; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
        }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void RaiseFailed(Exception error) => Failed?.Invoke(this, new ToastFailedEventArgs(error));
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier(string applicationId) => ApplicationId = applicationId;

        internal string ApplicationId { get; }

        /// <summary>There is no notification platform here, so toasts are off for the application.</summary>
        public NotificationSetting Setting => NotificationSetting.DisabledForApplication;

        /// <summary>Nothing is displayed; the toast's Failed event reports why.</summary>
        public void Show(ToastNotification notification) =>
            notification.RaiseFailed(new PlatformNotSupportedException("Toast notifications are not available for " + ApplicationId + " on this system."));
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }
}
