namespace GetMeNotified.App;

/// <summary>
/// The services of the running app; MauiProgram sets them once the app is built.
/// </summary>
public static class AppServices
{
    public static IServiceProvider? Services { get; set; }
}
