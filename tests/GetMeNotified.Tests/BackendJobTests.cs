/*
 * Each test runs the app against a real backend server: xUnit builds a new instance of this class
 * per test, so the field starts a new server, InitializeAsync starts it before the test and
 * publishes its address in GETMENOTIFIED_API_URL, and DisposeAsync stops it afterwards.
 * Phone.Start then opens the app in a fresh data folder. The tests drive the app with text
 * commands and check the screen text those commands return, covering device linking, history sync,
 * detail loading, and the refusals of each.
 */
using GetMeNotified.App;
using GetMeNotified.Backend;
using GetMeNotified.Host;
using GetMeNotified.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GetMeNotified.Tests;

/// <summary>
/// Each test starts its own backend stand-in on a free port and hands its address to the app.
/// </summary>
public class BackendJobTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 makes the operating system pick a free port, so tests never clash over one. The
    /// Warning log level keeps request logs out of the test output.
    /// </summary>
    private readonly WebApplication _backend =
        BackendServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public async Task InitializeAsync()
    {
        // The server must be started before Urls is read, because the real port is only known once
        // the server has bound.
        await _backend.StartAsync();
        // The variable is process-wide, which works only because the assembly attribute beside
        // Phone makes tests run one at a time.
        Environment.SetEnvironmentVariable("GETMENOTIFIED_API_URL", _backend.Urls.First());
    }

    public async Task DisposeAsync() => await _backend.DisposeAsync();

    [Fact]
    public void Start_RegistersTheDevice_AndFcmCheckShowsTheKeptToken()
    {
        // The folder is kept in a variable so the test can read fcm_token.txt from it afterwards,
        // which relies on the app data directory being the folder passed in.
        var dataDirectory = Directory.CreateTempSubdirectory("gmn-test").FullName;
        var phone = Phone.Start(dataDirectory);
        Assert.Contains("Gerät automatisch registriert.", phone.Screen());

        // FCM prüfen is shown only once the diagnostics are opened, as the diagnostics test in
        // LocalJobTests checks.
        phone.Execute("tap Anzeigen");
        var screen = phone.Execute("tap FCM prüfen");

        Assert.Contains("FCM Token erhalten.", screen);
        // Matching the whole kept file content proves the token shown is the one stored on the
        // first GetTokenAsync, not a new one.
        Assert.Contains("  | " + File.ReadAllText(Path.Combine(dataDirectory, "fcm_token.txt")), screen);
    }

    [Fact]
    public void LinkDevice_ShowsTheCustomerAndDeviceIdsTheServerGave()
    {
        var phone = Phone.Start();
        phone.Execute("tap Anzeigen");
        phone.Execute("type Link-Code = MUSTER-2026");

        var screen = phone.Execute("tap Gerät verknüpfen");

        // Each test has a new backend, so the first link is expected to get customer 1 and device
        // 1.
        Assert.Contains("Gerät verknüpft: Kunde 1, Gerät 1", screen);
        Assert.Contains("  | Customer Device ID: 1", screen);
        Assert.Contains("  | Display Name: Android Testgerät", screen);
        // The label followed directly by a line break means the field was emptied after the
        // successful link.
        Assert.Contains("[Link-Code] " + Environment.NewLine, screen);
    }

    [Fact]
    public void SyncHistory_ListsTheServerEntries_MergingOneAPushAlreadyStored()
    {
        var phone = Phone.Start();
        // A push carrying a request_uid is stored before the sync, so the server entry with the
        // same uid must merge into it instead of adding a sixth line.
        phone.Execute("push Neue Bestellung | vorab | request_uid=req-muster-1005");
        phone.Execute("type API-Key nur lokal eingeben = gmn-demo-key-muster");

        var screen = phone.Execute("tap Backend-Historie synchronisieren");

        Assert.Contains("Backend-Historie synchronisiert: 5 Einträge gelesen.", screen);
        Assert.Contains("> 1. EMPFANGEN", screen);
        Assert.Contains("  5. SERVER-HISTORIE", screen);
        // Five server entries plus the earlier push would give six lines without the merge.
        Assert.DoesNotContain(" 6. ", screen);
    }

    [Fact]
    public void LoadDetail_AddsTheDeliveries_AndKeepsTheEntrySelected()
    {
        var phone = Phone.Start();
        phone.Execute("type API-Key nur lokal eingeben = gmn-demo-key-muster");
        phone.Execute("tap Backend-Historie synchronisieren");
        phone.Execute("select 5");

        var screen = phone.Execute("tap Details zum ausgewählten Eintrag nachladen");

        Assert.Contains("Backend-Details nachgeladen: req-muster-1001", screen);
        Assert.Contains("> 5. SERVER-HISTORIE", screen);
        // The deeper indent of delivery_2_status puts it among the further keys, while
        // delivery_1_status sits with the known keys, as in the detail text test of PageRuleTests.
        Assert.Contains("  |   detail_delivery_count: 2", screen);
        Assert.Contains("  |   delivery_1_status: sent", screen);
        Assert.Contains("  |     delivery_2_status: failed", screen);
    }

    [Fact]
    public void LinkDevice_WithoutACode_OrWithAnUnknownCode_IsRefused()
    {
        var phone = Phone.Start();
        phone.Execute("tap Anzeigen");

        // An empty code is refused before any request is sent.
        Assert.Contains("Bitte Link-Code eingeben.", phone.Execute("tap Gerät verknüpfen"));

        phone.Execute("type Link-Code = FALSCH");
        var screen = phone.Execute("tap Gerät verknüpfen");

        Assert.Contains("Verknüpfung fehlgeschlagen: invalid_link_code", screen);
        Assert.Contains("  | HTTP: 404", screen);
        Assert.Contains("  | {\"ok\":false,\"linked\":false,\"error\":\"invalid_link_code\"", screen);
        // Unlike a successful link, a refused one leaves the typed code in the field.
        Assert.Contains("[Link-Code] FALSCH", screen);
    }

    [Fact]
    public void SyncHistory_WithoutAKey_OrWithAWrongKey_IsRefused()
    {
        var phone = Phone.Start();

        // Without a typed key the sync stops before calling the server.
        Assert.Contains("Bitte API-Key lokal eingeben", phone.Execute("tap Backend-Historie synchronisieren"));

        phone.Execute("type API-Key nur lokal eingeben = falsch");
        var screen = phone.Execute("tap Backend-Historie synchronisieren");

        Assert.Contains("Backend-Historie Fehler: HTTP 401 invalid_api_key", screen);
        Assert.Contains("  | Error: invalid_api_key", screen);
        Assert.Contains("  | Message: Der API-Key ist ungültig.", screen);
    }

    [Fact]
    public void LoadDetail_WithoutASelection_OrWithoutARequestUid_IsRefused()
    {
        var phone = Phone.Start();
        phone.Execute("type API-Key nur lokal eingeben = gmn-demo-key-muster");

        Assert.Contains("Bitte zuerst einen Historien-Eintrag auswählen.", phone.Execute("tap Details zum ausgewählten Eintrag nachladen"));

        // This push has no request_uid, and Laden selects the first entry, so the detail load has
        // a selection but no uid to ask for.
        phone.Execute("push Ohne UID | lokal");
        phone.Execute("tap Laden");
        Assert.Contains("Der ausgewählte Eintrag hat keine Request UID.", phone.Execute("tap Details zum ausgewählten Eintrag nachladen"));
    }

    [Fact]
    public async Task RegisterFcmToken_KeepsTheToken_ForTheNextLink()
    {
        // The session is not needed, only the app's static services that Phone.Start builds.
        Phone.Start();
        var registration = AppServices.Services!.GetRequiredService<DeviceRegistrationService>();

        await registration.RegisterFcmTokenAsync("  ");
        await registration.RegisterFcmTokenAsync("registered-token");
        var result = await registration.LinkDeviceAsync("MUSTER-2026", "Testgerät");

        // The plugin's own token, registered at the start, is the server's first token.
        Assert.True(result.Linked);
        // Token 1 is the plugin's token from the start. The blank token must not have created one,
        // so registered-token became 2.
        Assert.Equal(2, result.DeviceTokenId);
        Assert.Equal(200, result.HttpStatusCode);
    }
}
