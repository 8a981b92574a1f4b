using GetMeNotified.Models;

namespace GetMeNotified.App;

/// <summary>
/// One row of the history list; the item template binds to its text properties.
/// </summary>
public sealed class HistoryListItemViewModel
{
    private HistoryListItemViewModel(LocalNotificationItem item)
    {
        Item = item;
    }

    public LocalNotificationItem Item { get; }

    /// <summary>
    /// The same rule as the first line of the detail text: synced before opened before received.
    /// </summary>
    public string StateText =>
        string.Equals(Item.Direction, "synced", StringComparison.OrdinalIgnoreCase) ? "SERVER-HISTORIE"
        : Item.OpenedAtUtc is not null ? "GEÖFFNET"
        : "EMPFANGEN";

    public string TimeText =>
        (Item.ReceivedAtUtc ?? Item.OpenedAtUtc ?? Item.CreatedAtUtc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public string Title => Item.Title;

    public string Message => Item.Message;

    public string ExternalIdText =>
        string.IsNullOrWhiteSpace(Item.ExternalId) ? string.Empty : $"External ID: {Item.ExternalId}";

    public static HistoryListItemViewModel FromItem(LocalNotificationItem item)
    {
        return new HistoryListItemViewModel(item);
    }
}
