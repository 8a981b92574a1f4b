/*
 * Maps a JSON reply with snake_case keys onto typed properties: success and link flags, the
 * customer, device and token ids, a display name, the server time kept as text, and error text.
 */
using System.Text.Json.Serialization;

namespace GetMeNotified.Services;

public sealed class DeviceLinkResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("linked")]
    public bool Linked { get; set; }

    [JsonPropertyName("customer_id")]
    public int CustomerId { get; set; }

    [JsonPropertyName("customer_device_id")]
    public int CustomerDeviceId { get; set; }

    [JsonPropertyName("device_token_id")]
    public int DeviceTokenId { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; }

    [JsonPropertyName("server_time_utc")]
    public string ServerTimeUtc { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    /// <summary>
    /// These two properties have no JSON name attribute.
    /// </summary>
    public int HttpStatusCode { get; set; }
    public string RawResponse { get; set; }
}
