/*
 * Keeps a local SQLite history of notifications, capped at 500 rows by creation time. Received,
 * opened and imported items all go through AddOrUpdateItemAsync, which matches an existing row by
 * RequestUid, then RequestId, then ExternalId. It merges into a matching row or inserts a new one,
 * then trims the oldest rows. One connection is opened on first use and shared by every method,
 * and a semaphore keeps concurrent first calls from opening it twice.
 */
using GetMeNotified.Models;
using SQLite;
using System.Text.Json;

namespace GetMeNotified.Services;

public class NotificationHistoryService
{
    /// <summary>
    /// TrimOldItemsAsync enforces this cap after every write by deleting all rows past the 500
    /// newest by CreatedAtUtc.
    /// </summary>
    internal const int MaxLocalItems = 500;

    private readonly string _dbPath;
    /// <summary>
    /// Null until GetDatabaseAsync finishes its first initialization.
    /// </summary>
    private SQLiteAsyncConnection? _database;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public NotificationHistoryService()
    {
        _dbPath = Path.Combine(FileSystem.AppDataDirectory, "getmenotified_history.db3");
    }

    /// <summary>
    /// Identifiers come from the data keys request_id, request_uid and external_id. A repeated push
    /// carrying the same uid merges into the earlier row instead of adding a new one. The returned
    /// object is the new item, not the merged row.
    /// </summary>
    public async Task<LocalNotificationItem> AddReceivedAsync(string title, string message, IEnumerable<KeyValuePair<string, string>>? data)
    {
        var item = CreateItem(title, message, data);
        item.Direction = "received";
        item.LocalStatus = "received";
        item.ReceivedAtUtc = DateTime.UtcNow;
        item.CreatedAtUtc = DateTime.UtcNow;
        item.UpdatedAtUtc = DateTime.UtcNow;

        await AddOrUpdateItemAsync(item);
        return item;
    }

    /// <summary>
    /// When a matching row exists, the merge switches it to opened and overwrites its OpenedAtUtc,
    /// while its ReceivedAtUtc stays as first recorded.
    /// </summary>
    public async Task<LocalNotificationItem> AddOpenedAsync(string title, string message, IEnumerable<KeyValuePair<string, string>>? data)
    {
        var item = CreateItem(title, message, data);
        item.Direction = "opened";
        item.LocalStatus = "opened";
        item.OpenedAtUtc = DateTime.UtcNow;
        item.CreatedAtUtc = DateTime.UtcNow;
        item.UpdatedAtUtc = DateTime.UtcNow;

        await AddOrUpdateItemAsync(item);
        return item;
    }

    /// <summary>
    /// Newest first by CreatedAtUtc.
    /// </summary>
    public async Task<IReadOnlyList<LocalNotificationItem>> GetLatestAsync(int maxCount = 50)
    {
        var db = await GetDatabaseAsync();

        return await db
            .Table<LocalNotificationItem>()
            .OrderByDescending(x => x.CreatedAtUtc)
            .Take(maxCount)
            .ToListAsync();
    }

    public async Task<LocalNotificationItem?> GetByLocalIdAsync(string localId)
    {
        // Blank ids return null without opening the database.
        if (string.IsNullOrWhiteSpace(localId))
        {
            return null;
        }

        var db = await GetDatabaseAsync();

        return await db
            .Table<LocalNotificationItem>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();
    }

    public async Task<int> CountAsync()
    {
        var db = await GetDatabaseAsync();
        return await db.Table<LocalNotificationItem>().CountAsync();
    }

    /// <summary>
    /// Returns false when no row has this id. Marking an already read item again re-stamps
    /// ReadAtUtc.
    /// </summary>
    public async Task<bool> MarkAsReadAsync(string localId)
    {
        var item = await GetByLocalIdAsync(localId);
        if (item == null)
        {
            return false;
        }

        item.IsRead = true;
        item.ReadAtUtc = DateTime.UtcNow;
        item.UpdatedAtUtc = DateTime.UtcNow;

        var db = await GetDatabaseAsync();
        await db.UpdateAsync(item);

        return true;
    }

    public async Task<bool> DeleteAsync(string localId)
    {
        var item = await GetByLocalIdAsync(localId);
        if (item == null)
        {
            return false;
        }

        var db = await GetDatabaseAsync();
        await db.DeleteAsync(item);

        return true;
    }

    /// <summary>
    /// Fills in a missing LocalId, CreatedAtUtc, Direction and LocalStatus, then merges or inserts
    /// each item. The result counts every item processed, whether it was inserted or merged.
    /// </summary>
    public async Task<int> ImportBackendItemsAsync(IEnumerable<LocalNotificationItem> items)
    {
        var imported = 0;

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.LocalId))
            {
                item.LocalId = Guid.NewGuid().ToString("N");
            }

            // An unset creation time equals DateTime.MinValue and would sort as the oldest row,
            // making it first in line for trimming.
            if (item.CreatedAtUtc == default)
            {
                item.CreatedAtUtc = DateTime.UtcNow;
            }

            item.UpdatedAtUtc = DateTime.UtcNow;

            if (string.IsNullOrWhiteSpace(item.Direction))
            {
                item.Direction = "synced";
            }

            if (string.IsNullOrWhiteSpace(item.LocalStatus))
            {
                item.LocalStatus = "synced";
            }

            await AddOrUpdateItemAsync(item);
            imported++;
        }

        return imported;
    }

    /// <summary>
    /// The trim runs after every write, so an insert into a full table deletes the oldest row
    /// during the same call.
    /// </summary>
    private async Task AddOrUpdateItemAsync(LocalNotificationItem item)
    {
        var db = await GetDatabaseAsync();
        var existing = await FindExistingAsync(db, item);

        if (existing == null)
        {
            await db.InsertAsync(item);
        }
        else
        {
            UpdateExisting(existing, item);
            await db.UpdateAsync(existing);
        }

        await TrimOldItemsAsync(db);
    }

    /// <summary>
    /// Non-blank Title and Message overwrite the stored ones. Identifiers, Source and Type are
    /// filled only where blank. Incoming data keys win. ReceivedAtUtc keeps its first value, while
    /// OpenedAtUtc takes the latest one.
    /// </summary>
    private static void UpdateExisting(LocalNotificationItem existing, LocalNotificationItem incoming)
    {
        if (!string.IsNullOrWhiteSpace(incoming.Title))
        {
            existing.Title = incoming.Title;
        }

        if (!string.IsNullOrWhiteSpace(incoming.Message))
        {
            existing.Message = incoming.Message;
        }

        existing.RequestId = Prefer(existing.RequestId, incoming.RequestId);
        existing.RequestUid = Prefer(existing.RequestUid, incoming.RequestUid);
        existing.ExternalId = Prefer(existing.ExternalId, incoming.ExternalId);
        existing.Source = Prefer(existing.Source, incoming.Source);
        existing.Type = Prefer(existing.Type, incoming.Type);

        existing.Data = MergeData(existing.Data, incoming.Data);

        if (incoming.ReceivedAtUtc.HasValue && !existing.ReceivedAtUtc.HasValue)
        {
            existing.ReceivedAtUtc = incoming.ReceivedAtUtc;
        }

        if (incoming.OpenedAtUtc.HasValue)
        {
            existing.OpenedAtUtc = incoming.OpenedAtUtc;
        }

        // Opened sticks: an incoming opened item upgrades the row, and a later received item never
        // downgrades it. Any other direction applies only when the row has none.
        if (incoming.Direction == "opened")
        {
            existing.Direction = "opened";
            existing.LocalStatus = "opened";
        }
        else if (string.IsNullOrWhiteSpace(existing.Direction))
        {
            existing.Direction = incoming.Direction;
            existing.LocalStatus = incoming.LocalStatus;
        }

        existing.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Example: Prefer("a", "b") gives "a", and Prefer(" ", "b") gives "b".
    /// </summary>
    private static string? Prefer(string? current, string? incoming)
    {
        return string.IsNullOrWhiteSpace(current) ? incoming : current;
    }

    private static Dictionary<string, string> MergeData(
        Dictionary<string, string>? current,
        Dictionary<string, string>? incoming)
    {
        // Keys compare ignoring case, so an incoming "Type" replaces the value of a current "type"
        // while keeping the current spelling.
        var result = new Dictionary<string, string>(
            current ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var pair in incoming ?? new Dictionary<string, string>())
        {
            result[pair.Key] = pair.Value;
        }

        return result;
    }

    /// <summary>
    /// A blank id is skipped, and at each step the first matching row is taken. Example: an item
    /// whose uid is not stored but whose RequestId 7 is stored merges into the row with RequestId
    /// 7.
    /// </summary>
    private static async Task<LocalNotificationItem?> FindExistingAsync(SQLiteAsyncConnection db, LocalNotificationItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.RequestUid))
        {
            var byUid = await db
                .Table<LocalNotificationItem>()
                .Where(x => x.RequestUid == item.RequestUid)
                .FirstOrDefaultAsync();

            if (byUid != null)
            {
                return byUid;
            }
        }

        if (!string.IsNullOrWhiteSpace(item.RequestId))
        {
            var byRequestId = await db
                .Table<LocalNotificationItem>()
                .Where(x => x.RequestId == item.RequestId)
                .FirstOrDefaultAsync();

            if (byRequestId != null)
            {
                return byRequestId;
            }
        }

        if (!string.IsNullOrWhiteSpace(item.ExternalId))
        {
            return await db
                .Table<LocalNotificationItem>()
                .Where(x => x.ExternalId == item.ExternalId)
                .FirstOrDefaultAsync();
        }

        return null;
    }

    private async Task<SQLiteAsyncConnection> GetDatabaseAsync()
    {
        // The unlocked check serves calls after setup. The second check, made under the lock,
        // stops a waiting caller from opening another connection once the first caller has
        // finished.
        if (_database != null)
        {
            return _database;
        }

        await _initLock.WaitAsync();

        try
        {
            if (_database != null)
            {
                return _database;
            }

            const SQLiteOpenFlags flags =
                SQLiteOpenFlags.ReadWrite |
                SQLiteOpenFlags.Create |
                SQLiteOpenFlags.SharedCache;

            var database = new SQLiteAsyncConnection(_dbPath, flags);
            await database.CreateTableAsync<LocalNotificationItem>();

            // Published only after the table exists, so no caller gets a connection whose table is
            // not ready.
            _database = database;
            return _database;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Loads every row past the newest MaxLocalItems and deletes them one by one.
    /// </summary>
    private static async Task TrimOldItemsAsync(SQLiteAsyncConnection db)
    {
        var oldItems = await db
            .Table<LocalNotificationItem>()
            .OrderByDescending(x => x.CreatedAtUtc)
            .Skip(MaxLocalItems)
            .ToListAsync();

        foreach (var oldItem in oldItems)
        {
            await db.DeleteAsync(oldItem);
        }
    }

    /// <summary>
    /// Title and message are stored as given. Identifier fields are read from data keys matched
    /// ignoring case, and blank values become null.
    /// </summary>
    private static LocalNotificationItem CreateItem(
        string title,
        string message,
        IEnumerable<KeyValuePair<string, string>>? data)
    {
        var dict = ToDictionary(data);

        return new LocalNotificationItem
        {
            Title = title,
            Message = message,
            Data = dict,
            RequestId = TryGet(dict, "request_id"),
            RequestUid = TryGet(dict, "request_uid"),
            ExternalId = TryGet(dict, "external_id"),
            Source = TryGet(dict, "source"),
            Type = TryGet(dict, "type")
        };
    }

    /// <summary>
    /// Blank keys are dropped and null values become empty strings. A later key that differs only
    /// in case overwrites the earlier value but keeps the first spelling.
    /// </summary>
    private static Dictionary<string, string> ToDictionary(IEnumerable<KeyValuePair<string, string>>? data)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (data == null)
        {
            return dict;
        }

        foreach (var item in data)
        {
            if (!string.IsNullOrWhiteSpace(item.Key))
            {
                dict[item.Key] = item.Value ?? "";
            }
        }

        return dict;
    }

    private static string? TryGet(Dictionary<string, string> data, string key)
    {
        // Returns null when the key is absent or its value is blank.
        return data.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
