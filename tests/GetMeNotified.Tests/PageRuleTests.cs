/*
 * The statistics and the detail text are tested as the page shows them, using pushes sent through
 * the host session. The statistics tests work through sales and revenue counting per currency,
 * outage and duration totals, and the today and last-7-days ranges. The detail text test checks
 * the order and filtering of data keys.
 */
using GetMeNotified.App;
using GetMeNotified.Models;
using GetMeNotified.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GetMeNotified.Tests;

/// <summary>
/// The rules of the statistics and the detail text, as the page shows them.
/// </summary>
public class PageRuleTests
{
    [Fact]
    public void Statistics_CountSalesAndRevenuePerCurrency_ReadingGermanAndInvariantDecimals()
    {
        var phone = Phone.Start();
        // Pushes A to E count as sales: A by type, B by group, C by category, D and E by amount
        // with currency. F, with type=info and only a total, is left out, giving 5.
        phone.Execute("push A | a | type=sale");
        phone.Execute("push B | b | group=shop");
        phone.Execute("push C | c | category=order; amount=12,5; currency=eur");
        phone.Execute("push D | d | amount=12.50; currency=EUR");
        phone.Execute("push E | e | amount=1.234,56; currency=CHF");
        phone.Execute("push F | f | type=info; total=99");

        var screen = phone.Execute("tap Statistik anzeigen");

        Assert.Contains("  | Sales: 5", screen);
        // 12,5 eur and 12.50 EUR add to 25.00 EUR with the currency case-folded. 1.234,56 is read
        // with German separators as 1234.56. CHF is listed before EUR.
        Assert.Contains("  | CHF: 1234.56" + Environment.NewLine + "  | EUR: 25.00", screen);
    }

    [Fact]
    public void Statistics_CountOutages_AndDurationsOnlyInSeconds()
    {
        var phone = Phone.Start();
        // A, B and C count as outages, but D with success=true does not. Only A and B, the outages
        // in seconds, give durations: 30 + 90 = 120 s, so 2 min total, 1.5 min maximum and 1 min
        // average. C is in minutes and D is no outage, so both are left out.
        phone.Execute("push A | a | type=outage; duration=30; unit=s");
        phone.Execute("push B | b | status=failed; duration=90; unit=Seconds");
        phone.Execute("push C | c | success=false; duration=600; unit=minutes");
        phone.Execute("push D | d | success=true; duration=5000; unit=s");

        var screen = phone.Execute("tap Statistik anzeigen");

        Assert.Contains("  | Outages/Störungen: 3", screen);
        Assert.Contains("  | Failed: 1", screen);
        Assert.Contains("  | Success true: 1", screen);
        Assert.Contains("  | Success false: 1", screen);
        Assert.Contains("  |   Anzahl mit Dauer: 2", screen);
        Assert.Contains("  |   Gesamt: 2 min", screen);
        Assert.Contains("  |   Maximum: 1.5 min", screen);
        Assert.Contains("  |   Durchschnitt: 1 min", screen);
    }

    [Fact]
    public async Task Statistics_TodayAndLast7Days_LeaveOutOlderEntries()
    {
        var phone = Phone.Start();
        phone.Execute("push Heute | jetzt");
        var history = AppServices.Services!.GetRequiredService<NotificationHistoryService>();
        // Imported items carry older dates, which pushes cannot, since pushes are stamped now.
        await history.ImportBackendItemsAsync(
        [
            new LocalNotificationItem { Title = "Vor 3 Tagen", CreatedAtUtc = DateTime.UtcNow.AddDays(-3) },
            new LocalNotificationItem { Title = "Vor 10 Tagen", CreatedAtUtc = DateTime.UtcNow.AddDays(-10) }
        ]);

        phone.Execute("pick 1");
        Assert.Contains("Lokale Statistik erstellt: 1 von 3 Einträgen.", phone.Execute("tap Statistik anzeigen"));
        phone.Execute("pick 2");
        // The last 7 days hold now and 3 days ago, so 2 of 3; the entry from 10 days ago falls
        // outside.
        Assert.Contains("Lokale Statistik erstellt: 2 von 3 Einträgen.", phone.Execute("tap Statistik anzeigen"));
    }

    [Fact]
    public void DetailText_ListsKnownKeysFirst_SortsTheRest_AndHidesTransportKeys()
    {
        var phone = Phone.Start();
        // title, body, from, collapse_key and the google. and gcm. keys must not appear. type and
        // amount come first, in that order, and alpha and zeta follow, sorted.
        phone.Execute("push T | B | zeta=1; amount=5; google.message_id=g; gcm.n.e=1; from=123; collapse_key=c; title=T; body=B; type=sale; alpha=2");

        var screen = phone.Execute("tap Laden");

        var expected = string.Join(Environment.NewLine,
            "  | Daten:", "  |   type: sale", "  |   amount: 5", "  |   Weitere:", "  |     alpha: 2", "  |     zeta: 1");
        // Technische Diagnose directly after zeta proves no hidden key was listed at the end.
        Assert.Contains(expected + Environment.NewLine + "Technische Diagnose", screen);
    }
}
