using System.Net.Http.Json;
using System.Text.Json;
using Plugin.Firebase.CloudMessaging;

namespace GetMeNotified.Services;

/// <summary>
/// Registers the FCM token of this device with the backend and links the device to a customer by
/// a link code.
/// </summary>
public class DeviceRegistrationService
{
    private readonly HttpClient _httpClient;
    private string? _fcmToken;

    public DeviceRegistrationService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// A blank token is ignored. Otherwise the token is kept for later links and registered; a
    /// non-success reply throws.
    /// </summary>
    public async Task RegisterFcmTokenAsync(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _fcmToken = token;

        using var response = await _httpClient.PostAsJsonAsync("api/devices/register", new { fcm_token = token });
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the kept token, or the one the plugin gives. Every HTTP status yields a response, with
    /// the status and the raw body filled in.
    /// </summary>
    public async Task<DeviceLinkResponse> LinkDeviceAsync(string linkCode, string? displayName)
    {
        var token = _fcmToken ?? await CrossFirebaseCloudMessaging.Current.GetTokenAsync();

        using var response = await _httpClient.PostAsJsonAsync(
            "api/devices/link",
            new { link_code = linkCode, display_name = displayName, fcm_token = token });

        var raw = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<DeviceLinkResponse>(raw) ?? new DeviceLinkResponse();
        result.HttpStatusCode = (int)response.StatusCode;
        result.RawResponse = raw;
        return result;
    }
}
