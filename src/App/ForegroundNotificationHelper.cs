namespace GetMeNotified.App;

/// <summary>
/// Shows a push that arrived while the app is in the foreground. This build has no system tray,
/// so the notification is written as a line on the console.
/// </summary>
public static class ForegroundNotificationHelper
{
    public static void Show(string title, string body)
    {
        Console.WriteLine($"Benachrichtigung: {title} – {body}");
    }
}
