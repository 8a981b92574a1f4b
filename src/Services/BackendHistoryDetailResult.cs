using GetMeNotified.Models;

namespace GetMeNotified.Services;

/// <summary>
/// One request of the customer's history with its deliveries; Item is null on failure.
/// </summary>
public sealed class BackendHistoryDetailResult
{
    public bool Ok { get; set; }
    public int HttpStatusCode { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public LocalNotificationItem? Item { get; set; }
}
