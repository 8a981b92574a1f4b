using GetMeNotified.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GetMeNotified.App;

public static class MauiProgram
{
    /// <summary>
    /// Builds the app with one HttpClient for the backend, whose address comes from
    /// GETMENOTIFIED_API_URL, and hands the services to the page through AppServices.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        var apiUrl = Environment.GetEnvironmentVariable("GETMENOTIFIED_API_URL") ?? "http://localhost:5080/";
        builder.Services.AddSingleton(new HttpClient { BaseAddress = new Uri(apiUrl) });
        builder.Services.AddSingleton<NotificationHistoryService>();
        builder.Services.AddSingleton<DeviceRegistrationService>();
        builder.Services.AddSingleton<BackendNotificationHistoryService>();

        var app = builder.Build();
        AppServices.Services = app.Services;
        return app;
    }
}
