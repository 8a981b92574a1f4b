// Stand-in for the Firebase Cloud Messaging plugin (Plugin.Firebase.CloudMessaging), which NuGet
// does not serve here. It holds only what the app calls and what the host needs to deliver a push.
using Microsoft.Maui.Storage;
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace Plugin.Firebase.CloudMessaging;

public static class CrossFirebaseCloudMessaging
{
    /// <summary>
    /// The host puts in a fresh instance for each app it starts, so a push reaches only that app.
    /// </summary>
    public static FirebaseCloudMessaging Current { get; set; } = new();
}

public sealed class FirebaseCloudMessaging
{
    public event EventHandler<FCMNotificationReceivedEventArgs>? NotificationReceived;
    public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

    /// <summary>
    /// This build has no Google Play services to check, so it is always valid.
    /// </summary>
    public Task CheckIfValidAsync() => Task.CompletedTask;

    /// <summary>
    /// The token is made once per install and kept in the app's data folder.
    /// </summary>
    public async Task<string> GetTokenAsync()
    {
        var path = Path.Combine(FileSystem.AppDataDirectory, "fcm_token.txt");

        if (!File.Exists(path))
        {
            await File.WriteAllTextAsync(path, "stub-fcm-" + Guid.NewGuid().ToString("N"));
        }

        return await File.ReadAllTextAsync(path);
    }

    public void OnNotificationReceived(FCMNotification notification) =>
        NotificationReceived?.Invoke(this, new FCMNotificationReceivedEventArgs(notification));

    public void OnNotificationTapped(FCMNotification notification) =>
        NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(notification));
}

public sealed class FCMNotification
{
    public string? Title { get; init; }
    public string? Body { get; init; }
    public IDictionary<string, string>? Data { get; init; }
}
