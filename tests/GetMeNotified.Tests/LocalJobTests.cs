/*
 * Features that need no server are tested through the host session's text commands. The tests
 * cover the app information and notification permission shown at start; saving, masking, and
 * clearing the API key in SecureStorage; loading and selecting history entries; the statistics for
 * a picked range; foreground and tapped pushes; copying diagnostics to the clipboard; and showing
 * or hiding the diagnostics section. Each Phone.Start without a folder begins with empty history.
 */
using GetMeNotified.Host;

namespace GetMeNotified.Tests;

public class LocalJobTests
{
    [Fact]
    public void Start_ShowsAppInfoAndThePermission_AndLoadsTheSavedKeyOnTheNextStart()
    {
        // The folder is reused by the second start below to check that the saved key survives a
        // restart.
        var dataDirectory = Directory.CreateTempSubdirectory("gmn-test").FullName;
        var phone = Phone.Start(dataDirectory);
        var screen = phone.Screen();

        Assert.Contains("Beta · Version 1.0 (1.0.0.0)", screen);
        Assert.Contains("GetMeNotified · Paket: GetMeNotified.App · Version: 1.0 (1.0.0.0)", screen);
        Assert.Contains("Benachrichtigungen: erlaubt", screen);

        phone.Execute("type API-Key nur lokal eingeben = key-1234");
        phone.Execute("tap Key speichern");

        // A second app start in the same folder must load the key and show it masked, not in clear
        // text.
        Assert.Contains("[API-Key nur lokal eingeben] ••••••••", Phone.Start(dataDirectory).Screen());
    }

    [Fact]
    public async Task SaveApiKey_RefusesAnEmptyKey_AndStoresTheTrimmedKey()
    {
        var phone = Phone.Start();

        Assert.Contains("Bitte zuerst den API-Key eingeben.", phone.Execute("tap Key speichern"));

        // The spaces around the key check that it is trimmed before being stored.
        phone.Execute("type API-Key nur lokal eingeben =   key-1234  ");
        Assert.Contains("API-Key wurde lokal gespeichert.", phone.Execute("tap Key speichern"));
        // Reading SecureStorage directly works because the app and the test share MAUI's static
        // storage.
        Assert.Equal("key-1234", await SecureStorage.Default.GetAsync("getmenotified_history_api_key"));
    }

    [Fact]
    public async Task ClearApiKey_RemovesTheStoredKeyAndEmptiesTheField()
    {
        var phone = Phone.Start();
        phone.Execute("type API-Key nur lokal eingeben = key-1234");
        phone.Execute("tap Key speichern");

        var screen = phone.Execute("tap Key löschen");

        Assert.Contains("Lokal gespeicherter API-Key wurde gelöscht.", screen);
        // The label followed directly by a line break shows the field was emptied as well.
        Assert.Contains("[API-Key nur lokal eingeben] " + Environment.NewLine, screen);
        Assert.Null(await SecureStorage.Default.GetAsync("getmenotified_history_api_key"));
    }

    [Fact]
    public void LoadHistory_ListsTheEntries_AndSelectingOneShowsItsDetail()
    {
        var phone = Phone.Start();
        phone.Execute("push Erster | Eins | external_id=ext-1");
        phone.Execute("push Zweiter | Zwei");

        // Laden lists both pushes and selects the first entry, marked by "> ".
        var loaded = phone.Execute("tap Laden");
        Assert.Contains("Historie geladen: 2", loaded);
        Assert.Contains("> 1. EMPFANGEN", loaded);
        Assert.Contains("External ID: ext-1", loaded);

        // Selecting entry 2 moves the marker and shows that entry's detail lines.
        var selected = phone.Execute("select 2");
        Assert.Contains("> 2. EMPFANGEN", selected);
        Assert.Contains("  | Titel: Erster", selected);
    }

    [Fact]
    public void Statistics_ForTheRangePicked_CountTheEntriesOfThatRange()
    {
        var phone = Phone.Start();
        phone.Execute("push Verkauf | Bestellung | type=sale; amount=20.00; currency=EUR");
        // Range 1 is today. The push was stamped just now, so it falls in the range.
        phone.Execute("pick 1");

        var screen = phone.Execute("tap Statistik anzeigen");

        Assert.Contains("Lokale Statistik erstellt: 1 von 1 Einträgen.", screen);
        Assert.Contains("  | Heute", screen);
        Assert.Contains("  | Sales: 1", screen);
        Assert.Contains("  | EUR: 20.00", screen);
    }

    [Fact]
    public void PushInTheForeground_IsStoredAndShown()
    {
        var phone = Phone.Start();
        // The host prints a foreground push as a notification on the console, so Console.Out is
        // captured here and restored in the finally block, letting later tests write to the real
        // output again.
        var console = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(console);

        string screen;
        try
        {
            phone.Execute("tap Anzeigen");
            screen = phone.Execute("push Störung | Server down | type=outage");
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("Push im Vordergrund empfangen: Störung | Historie: 1", screen);
        Assert.Contains("Benachrichtigung: Störung – Server down", console.ToString());
        Assert.Contains("  | VORDERGRUND-PUSH", screen);
        Assert.Contains("  | type: outage", screen);
    }

    [Fact]
    public void PushTapped_ShowsThePushWithoutAddingAnEntry()
    {
        var phone = Phone.Start();
        phone.Execute("tap Anzeigen");

        // open delivers the push as tapped. The count stays 0, so a tapped push is shown without
        // being stored.
        var screen = phone.Execute("open Störung | Server down | type=outage");

        Assert.Contains("Push geöffnet: Störung | Historie: 0", screen);
        Assert.Contains("  | PUSH ANGEKLICKT", screen);
    }

    [Fact]
    public void CopyText_PutsTheDiagnosticsTextOnTheClipboard()
    {
        var phone = Phone.Start();
        phone.Execute("tap Anzeigen");
        phone.Execute("push Titel | Text");

        var screen = phone.Execute("tap Text kopieren");

        Assert.Contains("Token kopiert", screen);
        // The host shows what landed on the clipboard, here the diagnostics text starting with the
        // foreground push.
        Assert.Contains("Zwischenablage: VORDERGRUND-PUSH", screen);
    }

    [Fact]
    public void RefreshAppInfo_AndFcmCheck_ShowThePermissionDenied()
    {
        // The variable is process-wide, so the finally block clears it to keep later tests from
        // seeing a denied permission.
        Environment.SetEnvironmentVariable("GETMENOTIFIED_NOTIFICATION_PERMISSION", "denied");
        try
        {
            var phone = Phone.Start();
            phone.Execute("tap Anzeigen");

            // The refresh replaces the start's status, so the FCM check below must write it again.
            var screen = phone.Execute("tap Aktualisieren");
            Assert.Contains("App-Information aktualisiert.", screen);
            Assert.Contains("Benachrichtigungen: nicht erlaubt", screen);

            // The check writes the denied status again after the refresh replaced it.
            Assert.Contains("Benachrichtigungen wurden nicht erlaubt.", phone.Execute("tap FCM prüfen"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GETMENOTIFIED_NOTIFICATION_PERMISSION", null);
        }
    }

    [Fact]
    public void Diagnostics_AreShownAndHiddenAgain()
    {
        var phone = Phone.Start();
        // The diagnostics buttons are hidden until Anzeigen is tapped.
        Assert.DoesNotContain("< FCM prüfen >", phone.Screen());

        var shown = phone.Execute("tap Anzeigen");
        Assert.Contains("< FCM prüfen >", shown);
        Assert.Contains("< Ausblenden >", shown);

        Assert.DoesNotContain("< FCM prüfen >", phone.Execute("tap Ausblenden"));
    }
}
