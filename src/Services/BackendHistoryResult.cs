using GetMeNotified.Models;

namespace GetMeNotified.Services;

/// <summary>
/// One page of the customer's history from the backend, mapped to local items.
/// </summary>
public sealed class BackendHistoryResult
{
    public bool Ok { get; set; }
    public int HttpStatusCode { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public List<LocalNotificationItem> Items { get; set; } = [];
}
