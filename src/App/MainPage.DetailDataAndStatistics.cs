/*
 * Builds the German-labelled text for the history detail view: one helper lists a notification's
 * data pairs, and the statistics part turns recent local history items into a report in
 * HistoryDetailEditor. The button handlers pick a time range and pass a title and a predicate to
 * ShowLocalStatisticsAsync. That method loads items from NotificationHistoryService, filters them
 * and hands the result to BuildLocalStatisticsText. The report builder reads each item's Data
 * through GetStatValue, which also looks under a "custom." prefix, normalizes the values, then
 * tallies counts, revenue per currency and outage durations before writing the sections.
 */
using System.Text;
using GetMeNotified.Models;
using GetMeNotified.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GetMeNotified.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Appends a "Daten:" section for one item's data. Known keys come first in the fixed order of
    /// importantKeys, and every other non-blank pair follows under "Weitere:", sorted by key.
    /// Nothing is written for empty data or when every value is blank.
    /// </summary>
    private static void AppendVisibleHistoryData(
        StringBuilder sb,
        IReadOnlyDictionary<string, string> data)
    {
        if (data.Count == 0)
            return;

        // The order of this array is the display order. Contains on it compares exactly, so a key
        // such as "Type" is not matched here and shows up under "Weitere" instead.
        var importantKeys = new[]
        {
            "request_id",
            "request_uid",
            "external_id",
            "source",
            "type",
            "step",
            "check",
            "amount",
            "success",
            "group",
            "sent_at",
            "device_token_id",

            "backend_status",
            "delivery_count",
            "success_count",
            "failure_count",
            "target_type",
            "accepted_at",
            "processed_at",
            "detail_loaded_at",
            "detail_delivery_count",
            "delivery_1_status",
            "delivery_1_platform",
            "delivery_1_sent_at",
            "delivery_1_device_token_id"
        };

        var hadVisibleData = false;

        foreach (var key in importantKeys)
        {
            if (!data.TryGetValue(key, out var value))
                continue;

            if (string.IsNullOrWhiteSpace(value))
                continue;

            // The header is written lazily, at most once, so that keys with blank values never
            // leave an empty "Daten:" heading behind.
            if (!hadVisibleData)
            {
                sb.AppendLine();
                sb.AppendLine("Daten:");
                hadVisibleData = true;
            }

            sb.AppendLine($"  {key}: {value}");
        }

        // Besides the listed keys, this drops keys matched by IsTechnicalPushKey and drops title
        // and body in any casing, since those are not shown as data.
        var remaining = data
            .Where(x => !importantKeys.Contains(x.Key))
            .Where(x => !IsTechnicalPushKey(x.Key))
            .Where(x => !string.Equals(x.Key, "title", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x.Key, "body", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .OrderBy(x => x.Key)
            .ToList();

        if (remaining.Count == 0)
            return;

        // This is reached when no listed key had a value but other keys do, so the header still
        // appears exactly once before "Weitere:".
        if (!hadVisibleData)
        {
            sb.AppendLine();
            sb.AppendLine("Daten:");
        }

        sb.AppendLine("  Weitere:");

        foreach (var item in remaining)
        {
            sb.AppendLine($"    {item.Key}: {item.Value}");
        }
    }

    /// <summary>
    /// Prefixes and the two exact names are matched case-insensitively, so "Google.x" and "FROM"
    /// both count as technical.
    /// </summary>
    private static bool IsTechnicalPushKey(string key)
    {
        return key.StartsWith("google.", StringComparison.OrdinalIgnoreCase)
               || key.StartsWith("gcm.", StringComparison.OrdinalIgnoreCase)
               || key.StartsWith("gm.", StringComparison.OrdinalIgnoreCase)
               || string.Equals(key, "from", StringComparison.OrdinalIgnoreCase)
               || string.Equals(key, "collapse_key", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing selection (-1) is treated as 0. Index 0, and any index other than 1 or 2, falls to
    /// the all-entries report.
    /// </summary>
    private async void OnShowSelectedStatisticsClicked(
        object? sender,
        EventArgs e)
    {
        var index = StatisticsRangePicker.SelectedIndex;

        if (index < 0)
            index = 0;

        switch (index)
        {
            case 1:
                await ShowTodayStatisticsAsync();
                break;

            case 2:
                await ShowLast7DaysStatisticsAsync();
                break;

            default:
                await ShowAllStatisticsAsync();
                break;
        }
    }

    private async void OnShowLocalStatisticsClicked(
        object? sender,
        EventArgs e)
    {
        // Standard ist „Alle“.
        await ShowAllStatisticsAsync();
    }

    private async void OnShowTodayStatisticsClicked(
        object? sender,
        EventArgs e)
    {
        await ShowTodayStatisticsAsync();
    }

    private async void OnShowLast7DaysStatisticsClicked(
        object? sender,
        EventArgs e)
    {
        await ShowLast7DaysStatisticsAsync();
    }

    /// <summary>
    /// The predicate accepts every item, so the report covers all loaded items, including those
    /// without any timestamp.
    /// </summary>
    private async Task ShowAllStatisticsAsync()
    {
        await ShowLocalStatisticsAsync(
            "Alle Einträge",
            _ => true);
    }

    private async Task ShowTodayStatisticsAsync()
    {
        // The local calendar date is taken once, so every item is compared against the same day
        // even if the filter runs across midnight.
        var today = DateTime.Now.Date;

        await ShowLocalStatisticsAsync(
            "Heute",
            item =>
            {
                var time = GetStatisticsTime(item);

                // Items with none of the three timestamps are left out of the "Heute" range.
                if (!time.HasValue)
                    return false;

                // Stored times are UTC, so each one is converted to local time before its date is
                // compared. An item received at 23:30 UTC can therefore count as the next local
                // day.
                return time.Value
                    .ToLocalTime()
                    .Date == today;
            });
    }

    private async Task ShowLast7DaysStatisticsAsync()
    {
        // This is a rolling window of 7×24 hours back from now, not seven calendar days, and it is
        // compared directly in UTC.
        var sinceUtc = DateTime.UtcNow.AddDays(-7);

        await ShowLocalStatisticsAsync(
            "Letzte 7 Tage",
            item =>
            {
                var time = GetStatisticsTime(item);

                return time.HasValue
                       && time.Value >= sinceUtc;
            });
    }

    /// <summary>
    /// Loads at most NotificationHistoryService.MaxLocalItems of the newest items and filters them
    /// in memory, so older items never reach the statistics. Any exception is shown in StatusLabel
    /// instead of escaping the async void handlers that call this method.
    /// </summary>
    private async Task ShowLocalStatisticsAsync(
        string rangeTitle,
        Func<LocalNotificationItem, bool> filter)
    {
        try
        {
            var service = AppServices.Services
                ?.GetService<NotificationHistoryService>();

            // Without the service, the editor keeps its previous text and only the status line
            // changes.
            if (service == null)
            {
                StatusLabel.Text =
                    "Historie-Service nicht verfügbar.";
                return;
            }

            var items = await service.GetLatestAsync(NotificationHistoryService.MaxLocalItems);

            var filteredItems = items
                .Where(filter)
                .ToList();

            HistoryDetailEditor.Text =
                BuildLocalStatisticsText(
                    filteredItems,
                    rangeTitle);

            // The status line shows the filtered count against the loaded count, for example "3
            // von 50".
            StatusLabel.Text =
                $"Lokale Statistik erstellt: {filteredItems.Count} von {items.Count} Einträgen.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text =
                "Fehler beim Erstellen der Statistik: " + ex.Message;
        }
    }
    /// <summary>
    /// Picks the time that places an item in a range: received first, then opened, then created. It
    /// returns null only when all three are missing.
    /// </summary>
    private static DateTime? GetStatisticsTime(

        LocalNotificationItem item)
    {
        return item.ReceivedAtUtc

               ?? item.OpenedAtUtc

               ?? item.CreatedAtUtc;
    }

    /// <summary>
    /// Makes one pass over the items to fill the counters and dictionaries, then writes the fixed
    /// sections. The SortedDictionaries use case-insensitive keys, so groupings and currencies come
    /// out in key order.
    /// </summary>
    private static string BuildLocalStatisticsText(
        IReadOnlyList<LocalNotificationItem> items,
        string rangeTitle)
    {
        var sb = new StringBuilder();

        var totalCount = items.Count;

        var openedCount = items
            .Count(x => x.OpenedAtUtc.HasValue);

        var syncedCount = items
            .Count(x =>
                string.Equals(
                    x.Direction,
                    "synced",
                    StringComparison.OrdinalIgnoreCase));

        // Every item whose Direction is not "synced" in any casing, null included, counts as
        // local.
        var localCount = totalCount - syncedCount;

        var typeCounts =
            new SortedDictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

        var groupCounts =
            new SortedDictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

        var statusCounts =
            new SortedDictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

        var categoryCounts =
            new SortedDictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

        var revenueByCurrency =
            new SortedDictionary<string, decimal>(
                StringComparer.OrdinalIgnoreCase);

        var salesCount = 0;
        var outageCount = 0;
        var failedCount = 0;

        var successTrueCount = 0;
        var successFalseCount = 0;

        var outageDurationCount = 0;

        var outageDurationTotalSeconds = 0m;

        var outageDurationMaxSeconds = 0m;

        foreach (var item in items)
        {
            // The "type" data value wins, and item.Type is used only when neither "type" nor
            // "custom.type" holds text.
            var type = NormalizeStatValue(
                GetStatValue(item, "type")
                ?? item.Type);

            var group = NormalizeStatValue(
                GetStatValue(item, "group"));

            var status = NormalizeStatValue(
                GetStatValue(item, "status"));

            var category = NormalizeStatValue(
                GetStatValue(item, "category"));

            var success = NormalizeStatValue(
                GetStatValue(item, "success"));

            var currency = NormalizeCurrency(
                GetStatValue(item, "currency"));

            var unit = NormalizeStatValue(
                GetStatValue(item, "unit"));

            AddCount(typeCounts, type);
            AddCount(groupCounts, group);
            AddCount(statusCounts, status);
            AddCount(categoryCounts, category);

            // These checks use the raw data, not the normalized type. An item with group "shop"
            // but no amount therefore counts as a sale yet adds no revenue.
            var isSale =
                HasStatValue(item, "type", "sale")
                || HasStatValue(item, "group", "shop")
                || HasStatValue(item, "category", "order")
                || GetStatValue(item, "amount") != null
                || GetStatValue(item, "value") != null;

            // These compare the normalized, lowercased values, so "Outage" or "FALSE" also match.
            // An item with status "failed" counts both as an outage and in failedCount.
            var isOutage =
                type == "outage"
                || status == "failed"
                || success == "false";

            if (isSale)
            {
                salesCount++;

                // Fallback order for the amount is amount, total, sum, value. A sale whose amount
                // text cannot be parsed is still counted but adds nothing to revenue.
                var amountText =
                    GetStatValue(item, "amount")
                    ?? GetStatValue(item, "total")
                    ?? GetStatValue(item, "sum")
                    ?? GetStatValue(item, "value");

                if (TryParseStatDecimal(amountText, out var amount))
                {
                    if (!revenueByCurrency.ContainsKey(currency))
                        revenueByCurrency[currency] = 0m;

                    // The amount is added under its currency, so amounts "12,5" and "7.50", both
                    // with currency "eur", give EUR: 20.00.
                    revenueByCurrency[currency] += amount;
                }
            }

            if (isOutage)
            {
                outageCount++;

                var durationText =
                    GetStatValue(item, "duration");

                // A duration is used only when the unit is a seconds spelling. A missing unit
                // normalizes to "(ohne)" and fails this check, so its duration is ignored.
                if (
                    IsSecondsUnit(unit)
                    &&
                    TryParseStatDecimal(
                        durationText,
                        out var durationSeconds))
                {
                    outageDurationCount++;

                    outageDurationTotalSeconds +=
                        durationSeconds;

                    if (
                        durationSeconds
                        >
                        outageDurationMaxSeconds)
                    {
                        outageDurationMaxSeconds =
                            durationSeconds;
                    }
                }
            }

            if (status == "failed")
            {
                failedCount++;
            }

            if (success == "true")
            {
                successTrueCount++;
            }

            if (success == "false")
            {
                successFalseCount++;
            }
        }

        sb.AppendLine("LOKALE STATISTIK");
        sb.AppendLine("================");
        sb.AppendLine();

        sb.AppendLine("ZEITRAUM");
        sb.AppendLine("--------");
        sb.AppendLine(rangeTitle);
        sb.AppendLine();

        sb.AppendLine("ÜBERSICHT");
        sb.AppendLine("---------");
        sb.AppendLine($"Einträge gesamt: {totalCount}");
        sb.AppendLine($"Lokale Einträge: {localCount}");
        sb.AppendLine($"Server-Historie: {syncedCount}");
        sb.AppendLine($"Geöffnet: {openedCount}");
        sb.AppendLine();

        sb.AppendLine("EREIGNISSE");
        sb.AppendLine("----------");
        sb.AppendLine($"Sales: {salesCount}");
        sb.AppendLine($"Outages/Störungen: {outageCount}");
        sb.AppendLine($"Failed: {failedCount}");
        sb.AppendLine($"Success true: {successTrueCount}");
        sb.AppendLine($"Success false: {successFalseCount}");

        if (outageDurationCount > 0)
        {
            // The average covers only outages that had a usable duration. For durations 30 and 90
            // it gives total "2 min", maximum "1.5 min" and average "1 min".
            var outageDurationAverageSeconds =
                outageDurationTotalSeconds
                / outageDurationCount;

            sb.AppendLine();
            sb.AppendLine("Störungsdauer:");
            sb.AppendLine($"  Anzahl mit Dauer: {outageDurationCount}");
            sb.AppendLine(
                $"  Gesamt: {FormatSeconds(outageDurationTotalSeconds)}");
            sb.AppendLine(
                $"  Maximum: {FormatSeconds(outageDurationMaxSeconds)}");
            sb.AppendLine(
                $"  Durchschnitt: {FormatSeconds(outageDurationAverageSeconds)}");
        }

        sb.AppendLine();
        sb.AppendLine("UMSATZ");
        sb.AppendLine("------");

        // Revenue is printed with two decimals in the invariant culture, so the decimal separator
        // is always a dot.
        if (revenueByCurrency.Count == 0)
        {
            sb.AppendLine("Keine Umsatzwerte gefunden.");
        }
        else
        {
            foreach (var item in revenueByCurrency)
            {
                sb.AppendLine(
                    $"{item.Key}: {item.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("GRUPPIERUNGEN");
        sb.AppendLine("-------------");

        // Items without a value in a field are tallied as "(ohne)", but AppendCountBlock leaves
        // that bucket out of the printed groupings.
        AppendCountBlock(sb, "Nach type:", typeCounts);
        AppendCountBlock(sb, "Nach group:", groupCounts);
        AppendCountBlock(sb, "Nach category:", categoryCounts);
        AppendCountBlock(sb, "Nach status:", statusCounts);

        return sb.ToString();
    }

    /// <summary>
    /// The value is trimmed and compared case-insensitively. A missing key gives null, which never
    /// equals expected.
    /// </summary>
    private static bool HasStatValue(
        LocalNotificationItem item,
        string key,
        string expected)
    {
        var value = GetStatValue(item, key);

        return string.Equals(
            value?.Trim(),
            expected,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects a value already normalized by NormalizeStatValue, which is why only lowercase
    /// spellings are listed.
    /// </summary>
    private static bool IsSecondsUnit(string unit)
    {
        return unit == "seconds"
               || unit == "second"
               || unit == "sec"
               || unit == "s";
    }

    /// <summary>
    /// Picks the largest unit that stays below 60 and keeps up to two decimals. For example, 45
    /// gives "45 s", 90 gives "1.5 min" and 5400 gives "1.5 h".
    /// </summary>
    private static string FormatSeconds(decimal seconds)
    {
        if (seconds < 60)
        {
            return
                seconds.ToString(
                    "0.##",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " s";
        }

        var minutes = seconds / 60m;

        if (minutes < 60)
        {
            return
                minutes.ToString(
                    "0.##",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " min";
        }

        var hours = minutes / 60m;

        return
            hours.ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture)
            + " h";
    }

    /// <summary>
    /// Returns true as soon as one key, direct or under "custom.", holds non-blank text.
    /// </summary>
    private static bool HasAnyStatValue(
        LocalNotificationItem item,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(
                GetStatValue(item, key)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The plain key takes precedence over "custom." + key. Blank values count as absent, so a
    /// blank "type" still falls through to a filled "custom.type".
    /// </summary>
    private static string? GetStatValue(
        LocalNotificationItem item,
        string key)
    {
        if (item.Data.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var customKey = "custom." + key;

        if (item.Data.TryGetValue(
            customKey,
            out var customValue)
            && !string.IsNullOrWhiteSpace(customValue))
        {
            return customValue;
        }

        return null;
    }

    /// <summary>
    /// Trimming and lowercasing make values such as " Outage " and "outage" land in the same bucket
    /// and match the literal comparisons above.
    /// </summary>
    private static string NormalizeStatValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "(ohne)";

        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Currencies are uppercased, so "eur" and "EUR" sum into one line. Items without a currency
    /// are collected under "(ohne Währung)".
    /// </summary>
    private static string NormalizeCurrency(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "(ohne Währung)";

        return value.Trim().ToUpperInvariant();
    }

    private static void AddCount(
        IDictionary<string, int> counts,
        string key)
    {
        // A missing key is created with zero first, so the increment below starts every new bucket
        // at 1.
        if (!counts.ContainsKey(key))
            counts[key] = 0;

        counts[key]++;
    }

    private static void AppendCountBlock(
        StringBuilder sb,
        string title,
        IReadOnlyDictionary<string, int> counts)
    {
        // The "(ohne)" bucket is dropped, and the whole block, heading included, is skipped when
        // nothing else remains.
        var relevantCounts = counts
            .Where(x => !string.Equals(
                x.Key,
                "(ohne)",
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (relevantCounts.Count == 0)
            return;

        sb.AppendLine();
        sb.AppendLine(title);

        foreach (var item in relevantCounts)
        {
            sb.AppendLine($"  {item.Key}: {item.Value}");
        }
    }

    /// <summary>
    /// Parsing tries the invariant culture first, without thousands separators so that "12,5" is
    /// not read there as 125, then de-DE ("12,5", "1.234,56"), then the invariant culture again with
    /// commas replaced by dots. The first parse that succeeds decides the value.
    /// </summary>
    private static bool TryParseStatDecimal(
        string? value,
        out decimal number)
    {
        // The out parameter must be assigned on every path, so the failure returns report 0.
        number = 0;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        value = value.Trim();

        // Because thousands separators are not allowed here, "1.234" is read at this step as
        // 1.234, not 1234. A de-DE value such as "1.234,56" fails here and is read in the next
        // step as 1234.56.
        if (decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out number))
        {
            return true;
        }

        if (decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
                out number))
        {
            return true;
        }

        return decimal.TryParse(
            value.Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out number);
    }
}
