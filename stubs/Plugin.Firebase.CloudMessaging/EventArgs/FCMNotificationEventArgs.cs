// Stand-in for the event arguments of the Firebase Cloud Messaging plugin.
namespace Plugin.Firebase.CloudMessaging.EventArgs;

public sealed class FCMNotificationReceivedEventArgs(FCMNotification notification) : System.EventArgs
{
    public FCMNotification Notification { get; } = notification;
}

public sealed class FCMNotificationTappedEventArgs(FCMNotification notification) : System.EventArgs
{
    public FCMNotification Notification { get; } = notification;
}
