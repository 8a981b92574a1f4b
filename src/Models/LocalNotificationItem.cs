/*
 * Defines one row of the SQLite table local_notifications: a notification's text, identifiers,
 * direction, status and UTC timestamps. Extra key/value data is stored as JSON text in DataJson
 * and exposed through the unmapped Data property. ReceivedAt and OpenedAt are unmapped aliases of
 * the UTC columns.
 */
using SQLite;
using System.Text.Json;

namespace GetMeNotified.Models;

[Table("local_notifications")]
public class LocalNotificationItem
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string? RequestId { get; set; }

    [Indexed]
    public string? RequestUid { get; set; }

    [Indexed]
    public string? ExternalId { get; set; }

    public string Title { get; set; } = "";
    public string Message { get; set; } = "";

    public string? Source { get; set; }
    public string? Type { get; set; }

    public string Direction { get; set; } = "received";

    public string LocalStatus { get; set; } = "new";

    public bool IsRead { get; set; }

    public string DataJson { get; set; } = "{}";

    [Indexed]
    public DateTime? ReceivedAtUtc { get; set; }

    [Indexed]
    public DateTime? OpenedAtUtc { get; set; }

    public DateTime? ReadAtUtc { get; set; }

    [Indexed]
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    [Indexed]
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Each get parses DataJson into a new dictionary, so editing that dictionary in place changes
    /// nothing; assign a whole dictionary back to save it. Blank, malformed or non-string-valued
    /// JSON yields an empty dictionary.
    /// </summary>
    [Ignore]
    public Dictionary<string, string> Data
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DataJson))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(DataJson)
                    ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }
        set
        {
            // A null value is stored as "{}".
            DataJson = JsonSerializer.Serialize(value ?? new Dictionary<string, string>());
        }
    }

    [Ignore]
    public DateTime? ReceivedAt
    {
        get => ReceivedAtUtc;
        set => ReceivedAtUtc = value;
    }

    [Ignore]
    public DateTime? OpenedAt
    {
        get => OpenedAtUtc;
        set => OpenedAtUtc = value;
    }
}
