/*
 * Main page of the push-notification app: it asks for notification permission, fetches a Firebase
 * Cloud Messaging token and hands it to the registration service, and shows incoming or tapped
 * pushes in a status label and an editor. It also links the device with a code, stores a history
 * API key in secure storage, and fills a history list from the local history service, which can
 * first be synced from the backend using that key. Services come from AppServices.Services on each
 * use, and a missing service is reported in the status label instead of throwing. Most handlers
 * are async void, so each one catches its own exceptions and writes the message to StatusLabel.
 */
using System.Collections.Generic;
using System.Text;
using GetMeNotified.Models;
using GetMeNotified.Services;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace GetMeNotified.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Key under which the history API key is kept in SecureStorage; save, clear and load all use
    /// this same key.
    /// </summary>
    private const string HistoryApiKeyStorageKey = "getmenotified_history_api_key";

    /// <summary>
    /// Set before the first automatic registration is awaited, so a second OnAppearing that runs
    /// while it is still pending returns early; this happens once per page instance.
    /// </summary>
    private bool _registrationStarted;
    /// <summary>
    /// Makes LoadSavedHistoryApiKeyAsync run once per page instance, even if reading storage
    /// failed.
    /// </summary>
    private bool _historyApiKeyLoaded;
    /// <summary>
    /// Mirrors whether the diagnostics section is shown; only SetDiagnosticsVisible writes it, so
    /// the toggle button can flip it.
    /// </summary>
    private bool _diagnosticsVisible;
    /// <summary>
    /// Current contents of HistoryCollectionView; ReloadLocalHistoryAsync replaces the whole list
    /// rather than editing it.
    /// </summary>
    private List<HistoryListItemViewModel> _historyViewItems = [];

    public MainPage()
    {
        InitializeComponent();

        // Removing before adding means this instance's handler is subscribed at most once to the
        // shared messaging instance.
        CrossFirebaseCloudMessaging.Current.NotificationReceived -= OnNotificationReceived;
        CrossFirebaseCloudMessaging.Current.NotificationReceived += OnNotificationReceived;

        CrossFirebaseCloudMessaging.Current.NotificationTapped -= OnNotificationTapped;
        CrossFirebaseCloudMessaging.Current.NotificationTapped += OnNotificationTapped;

        SetAppInfoText();
        // Starts with the diagnostics section hidden, with the button text set to match.
        SetDiagnosticsVisible(false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The saved key is loaded on the first appearance only, but app info and permission status
        // are refreshed every time the page appears.
        await LoadSavedHistoryApiKeyAsync();
        await UpdateAppInfoDetailsAsync();

        if (_registrationStarted)
        {
            return;
        }

        _registrationStarted = true;
        // The automatic run keeps the token out of the editor; only the button shows it.
        await RegisterDeviceAsync(showTokenInUi: false);
    }

    private async void OnGetTokenClicked(object? sender, EventArgs e)
    {
        await RegisterDeviceAsync(showTokenInUi: true);
    }

    /// <summary>
    /// Runs permission, then FCM validation, then token retrieval, then registration, updating
    /// StatusLabel at each stage so the label shows the step where any exception was thrown.
    /// </summary>
    private async Task RegisterDeviceAsync(bool showTokenInUi)
    {
        try
        {
            StatusLabel.Text = "Benachrichtigungs-Berechtigung wird geprüft...";

            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

            // The user is only prompted when the current status is not already granted.
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.PostNotifications>();
            }

            // A second refusal stops here, before FCM is contacted or any token is registered.
            if (status != PermissionStatus.Granted)
            {
                StatusLabel.Text = "Benachrichtigungen wurden nicht erlaubt.";
                return;
            }

            StatusLabel.Text = "FCM wird geprüft...";
            await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();

            StatusLabel.Text = "FCM Token wird abgerufen...";
            var token = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();

            var registration = AppServices.Services?.GetService<DeviceRegistrationService>();

            // Without a registration service the token is still fetched and can still be shown;
            // nothing is sent.
            if (registration is not null)
            {
                await registration.RegisterFcmTokenAsync(token);
            }

            if (showTokenInUi)
            {
                TokenEditor.Text = token ?? "";
            }

            // A blank token wins over both success texts, e.g. an empty token with showTokenInUi
            // true still reads "Kein Token erhalten.".
            StatusLabel.Text = string.IsNullOrWhiteSpace(token)
                ? "Kein Token erhalten."
                : showTokenInUi
                    ? "FCM Token erhalten."
                    : "Gerät automatisch registriert.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler: " + ex.Message;
        }
    }

    /// <summary>
    /// Handles pushes that arrive while the app is open: it stores the push in history, refreshes
    /// the count, shows a local notification and prints the details into the editor.
    /// </summary>
    private void OnNotificationReceived(object? sender, FCMNotificationReceivedEventArgs e)
    {
        // The work is queued on the main thread because it writes UI controls; exceptions are
        // caught inside the lambda because nothing awaits it.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var notification = e.Notification;

                // A missing notification or title becomes "(ohne Titel)", and a missing body
                // becomes an empty string.
                var title = notification?.Title ?? "(ohne Titel)";
                var body = notification?.Body ?? "";

                var historyService = AppServices.Services?.GetService<NotificationHistoryService>();

                if (historyService is not null)
                {
                    // Stored before CountAsync runs below, so the count shown already includes
                    // this push.
                    await historyService.AddReceivedAsync(
                        title,
                        body,
                        notification?.Data);
                }

                // Each data pair becomes one "key: value" line, e.g. {a=1, b=2} gives "a: 1" and
                // "b: 2" on two lines; a null or empty map gives "(keine data-Werte)".
                var dataText =
                    notification?.Data is null || notification.Data.Count == 0
                        ? "(keine data-Werte)"
                        : string.Join(Environment.NewLine,
                            notification.Data.Select(x => $"{x.Key}: {x.Value}"));

                var historyCount =
                    historyService is null
                        ? 0
                        : await historyService.CountAsync();

                StatusLabel.Text =
                    $"Push im Vordergrund empfangen: {title} | Historie: {historyCount}";

                ForegroundNotificationHelper.Show(title, body);

                TokenEditor.Text =
                    "VORDERGRUND-PUSH" + Environment.NewLine +
                    "Title: " + title + Environment.NewLine +
                    "Message: " + body + Environment.NewLine +
                    Environment.NewLine +
                    "Data:" + Environment.NewLine +
                    dataText;
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "Fehler beim Speichern des Pushs: " + ex.Message;
            }
        });
    }

    /// <summary>
    /// Same display as for a received push, but nothing is written to history here; only the
    /// current count is read.
    /// </summary>
    private void OnNotificationTapped(object? sender, FCMNotificationTappedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var notification = e.Notification;

                var title = notification?.Title ?? "(ohne Titel)";
                var body = notification?.Body ?? "";

                var historyService = AppServices.Services?.GetService<NotificationHistoryService>();

                var dataText =
                    notification?.Data is null || notification.Data.Count == 0
                        ? "(keine data-Werte)"
                        : string.Join(Environment.NewLine,
                            notification.Data.Select(x => $"{x.Key}: {x.Value}"));

                var historyCount =
                    historyService is null
                        ? 0
                        : await historyService.CountAsync();

                StatusLabel.Text =
                    $"Push geöffnet: {title} | Historie: {historyCount}";

                TokenEditor.Text =
                    "PUSH ANGEKLICKT" + Environment.NewLine +
                    "Title: " + title + Environment.NewLine +
                    "Message: " + body + Environment.NewLine +
                    Environment.NewLine +
                    "Data:" + Environment.NewLine +
                    dataText;
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "Fehler beim Öffnen des Pushs: " + ex.Message;
            }
        });
    }

    /// <summary>
    /// Copies whatever the editor currently holds, which may be push or link details and not only a
    /// token; blank text is skipped with no message.
    /// </summary>
    private async void OnCopyTokenClicked(object? sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TokenEditor.Text))
        {
            await Clipboard.Default.SetTextAsync(TokenEditor.Text);
            StatusLabel.Text = "Token kopiert";
        }
    }

    /// <summary>
    /// Runs synchronously from the constructor; any failure reading AppInfo falls back to fixed
    /// beta texts for both labels.
    /// </summary>
    private void SetAppInfoText()
    {
        try
        {
            var version = AppInfo.Current.VersionString;
            var build = AppInfo.Current.BuildString;

            // Example: version "1.2" with build "7" gives "Beta · Version 1.2 (7)"; a blank build
            // drops the parentheses.
            AppVersionLabel.Text =
                string.IsNullOrWhiteSpace(build)
                    ? $"Beta · Version {version}"
                    : $"Beta · Version {version} ({build})";

            AppInfoDetailLabel.Text = BuildAppInfoText();
        }
        catch
        {
            AppVersionLabel.Text = "Beta-Version";
            AppInfoDetailLabel.Text = "Beta-Version · App-Information nicht verfügbar";
        }
    }

    private async void OnRefreshAppInfoClicked(object? sender, EventArgs e)
    {
        await UpdateAppInfoDetailsAsync();
        StatusLabel.Text = "App-Information aktualisiert.";
    }

    /// <summary>
    /// Only checks the notification permission and never requests it, so refreshing here never
    /// prompts the user.
    /// </summary>
    private async Task UpdateAppInfoDetailsAsync()
    {
        try
        {
            AppInfoDetailLabel.Text = BuildAppInfoText();

            var notificationStatus = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
            NotificationPermissionLabel.Text = "Benachrichtigungen: " + GetPermissionStatusText(notificationStatus);
        }
        catch (Exception ex)
        {
            // The detail label may already have been updated before the permission check threw.
            NotificationPermissionLabel.Text = "Benachrichtigungsstatus konnte nicht geprüft werden: " + ex.Message;
        }
    }

    private static string BuildAppInfoText()
    {
        var name = AppInfo.Current.Name;
        var packageName = AppInfo.Current.PackageName;
        var version = AppInfo.Current.VersionString;
        var build = AppInfo.Current.BuildString;
        // Same version-plus-build rule as SetAppInfoText, without the "Beta" prefix.
        var versionText = string.IsNullOrWhiteSpace(build)
            ? version
            : $"{version} ({build})";

        return $"{name} · Paket: {packageName} · Version: {versionText}";
    }

    private static string GetPermissionStatusText(PermissionStatus status)
    {
        // Any status without a German text here is shown by its enum name.
        return status switch
        {
            PermissionStatus.Granted => "erlaubt",
            PermissionStatus.Denied => "nicht erlaubt",
            PermissionStatus.Disabled => "deaktiviert",
            PermissionStatus.Restricted => "eingeschränkt",
            PermissionStatus.Unknown => "unbekannt",
            _ => status.ToString()
        };
    }

    private void OnToggleDiagnosticsClicked(object? sender, EventArgs e)
    {
        SetDiagnosticsVisible(!_diagnosticsVisible);
    }

    /// <summary>
    /// The one place that keeps the field, the layout visibility and the button caption in step.
    /// </summary>
    private void SetDiagnosticsVisible(bool isVisible)
    {
        _diagnosticsVisible = isVisible;
        DiagnosticsContentLayout.IsVisible = isVisible;
        DiagnosticsToggleButton.Text = isVisible ? "Ausblenden" : "Anzeigen";
    }

    private async void OnLinkDeviceClicked(object? sender, EventArgs e)
    {
        // Surrounding whitespace is trimmed, so a code of only spaces is rejected below.
        var linkCode = LinkCodeEntry.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(linkCode))
        {
            StatusLabel.Text = "Bitte Link-Code eingeben.";
            return;
        }

        // The display name is trimmed but passed on even when null or empty.
        var displayName = DeviceDisplayNameEntry.Text?.Trim();

        try
        {
            StatusLabel.Text = "Gerät wird verknüpft...";

            var registration = AppServices.Services?.GetService<DeviceRegistrationService>();

            if (registration is null)
            {
                StatusLabel.Text = "Registrierungs-Service nicht verfügbar.";
                return;
            }

            var result = await registration.LinkDeviceAsync(linkCode, displayName);

            // Success needs both flags; Ok without Linked takes the failure branch and shows the
            // raw response.
            if (result.Ok && result.Linked)
            {
                // The code is cleared only on success, so after a failure the user can retry
                // without retyping it.
                LinkCodeEntry.Text = string.Empty;

                StatusLabel.Text =
                    $"Gerät verknüpft: Kunde {result.CustomerId}, Gerät {result.DeviceTokenId}";

                TokenEditor.Text =
                    "GERÄT VERKNÜPFT" + Environment.NewLine +
                    "Customer ID: " + result.CustomerId + Environment.NewLine +
                    "Customer Device ID: " + result.CustomerDeviceId + Environment.NewLine +
                    "Device Token ID: " + result.DeviceTokenId + Environment.NewLine +
                    "Display Name: " + result.DisplayName + Environment.NewLine +
                    "Server UTC: " + result.ServerTimeUtc;
            }
            else
            {
                // A blank error falls back to "Unbekannter Fehler" for the status only; the editor
                // below shows the raw Error value.
                var error = string.IsNullOrWhiteSpace(result.Error) ? "Unbekannter Fehler" : result.Error;

                StatusLabel.Text = $"Verknüpfung fehlgeschlagen: {error}";

                TokenEditor.Text =
                    "GERÄT NICHT VERKNÜPFT" + Environment.NewLine +
                    "HTTP: " + result.HttpStatusCode + Environment.NewLine +
                    "Error: " + result.Error + Environment.NewLine +
                    "Message: " + result.Message + Environment.NewLine +
                    Environment.NewLine +
                    "Antwort:" + Environment.NewLine +
                    result.RawResponse;
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler beim Verknüpfen: " + ex.Message;
        }
    }

    private async void OnSaveHistoryApiKeyClicked(object? sender, EventArgs e)
    {
        var apiKey = GetHistoryApiKeyFromUi();

        // Blank or whitespace-only input is refused, so an empty key is never written to storage.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            StatusLabel.Text = "Bitte zuerst den API-Key eingeben.";
            return;
        }

        try
        {
            await SecureStorage.Default.SetAsync(HistoryApiKeyStorageKey, apiKey);

            StatusLabel.Text = "API-Key wurde lokal gespeichert.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "API-Key konnte nicht gespeichert werden: " + ex.Message;
        }
    }

    private void OnClearHistoryApiKeyClicked(object? sender, EventArgs e)
    {
        try
        {
            // Remove is synchronous; the entry is cleared too, and because _historyApiKeyLoaded
            // stays set, the next appearance does not load a key again.
            SecureStorage.Default.Remove(HistoryApiKeyStorageKey);
            HistoryApiKeyEntry.Text = string.Empty;

            StatusLabel.Text = "Lokal gespeicherter API-Key wurde gelöscht.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "API-Key konnte nicht gelöscht werden: " + ex.Message;
        }
    }

    private async Task LoadSavedHistoryApiKeyAsync()
    {
        if (_historyApiKeyLoaded)
        {
            return;
        }

        // Set before the await, so a failed or slow read still counts as loaded and is not
        // retried.
        _historyApiKeyLoaded = true;

        try
        {
            var savedApiKey = await SecureStorage.Default.GetAsync(HistoryApiKeyStorageKey);

            // A saved key only fills an empty entry, so text the user has already typed is never
            // overwritten.
            if (!string.IsNullOrWhiteSpace(savedApiKey) && string.IsNullOrWhiteSpace(HistoryApiKeyEntry.Text))
            {
                HistoryApiKeyEntry.Text = savedApiKey;
            }
        }
        catch (Exception)
        {
            // Kein Fehler anzeigen: Der Nutzer kann den Key weiterhin manuell eingeben.
        }
    }

    private string GetHistoryApiKeyFromUi()
    {
        return HistoryApiKeyEntry.Text?.Trim() ?? string.Empty;
    }

    private async void OnShowHistoryClicked(object? sender, EventArgs e)
    {
        await ReloadLocalHistoryAsync();
    }

    private async void OnSyncBackendHistoryClicked(object? sender, EventArgs e)
    {
        // The key is read from the entry, not from storage, so a typed but unsaved key works too;
        // the entry is prefilled from storage on first appearance.
        var apiKey = GetHistoryApiKeyFromUi();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            StatusLabel.Text = "Bitte API-Key lokal eingeben oder gespeicherten Key verwenden. Nicht posten, nicht in Screenshots zeigen.";
            return;
        }

        try
        {
            StatusLabel.Text = "Backend-Historie wird geladen...";

            var backendHistoryService = AppServices.Services?.GetService<BackendNotificationHistoryService>();
            var historyService = AppServices.Services?.GetService<NotificationHistoryService>();

            if (backendHistoryService is null || historyService is null)
            {
                StatusLabel.Text = "History-Sync-Service nicht verfügbar.";
                return;
            }

            // The backend result is imported into local history and then the list is rebuilt from
            // local storage, so the list shows local items and not the raw response.
            var result = await backendHistoryService.FetchHistoryAsync(apiKey, 50, 0);

            // On failure the error goes to the detail editor and the method returns without
            // touching the current list.
            if (!result.Ok)
            {
                StatusLabel.Text = $"Backend-Historie Fehler: HTTP {result.HttpStatusCode} {result.Error}";

                HistoryDetailEditor.Text =
                    "Backend-Historie konnte nicht geladen werden." + Environment.NewLine +
                    "HTTP: " + result.HttpStatusCode + Environment.NewLine +
                    "Error: " + result.Error + Environment.NewLine +
                    "Message: " + result.Message;

                return;
            }

            // importedCount is shown as the number of entries read in the status text passed to
            // the reload.
            var importedCount = await historyService.ImportBackendItemsAsync(result.Items);

            await ReloadLocalHistoryAsync(
                statusText: $"Backend-Historie synchronisiert: {importedCount} Einträge gelesen.");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler beim Sync: " + ex.Message;
        }
    }

    private async void OnSyncBackendDetailClicked(object? sender, EventArgs e)
    {
        var apiKey = GetHistoryApiKeyFromUi();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            StatusLabel.Text = "Bitte API-Key lokal eingeben oder gespeicherten Key verwenden. Nicht posten, nicht in Screenshots zeigen.";
            return;
        }

        var selected = HistoryCollectionView.SelectedItem as HistoryListItemViewModel;

        if (selected is null)
        {
            StatusLabel.Text = "Bitte zuerst einen Historien-Eintrag auswählen.";
            return;
        }

        // The request UID is what the backend detail call is keyed by, so entries without one
        // cannot be refreshed.
        var requestUid = selected.Item.RequestUid;

        if (string.IsNullOrWhiteSpace(requestUid))
        {
            StatusLabel.Text = "Der ausgewählte Eintrag hat keine Request UID.";
            return;
        }

        try
        {
            StatusLabel.Text = "Backend-Details werden geladen...";

            var backendHistoryService = AppServices.Services?.GetService<BackendNotificationHistoryService>();
            var historyService = AppServices.Services?.GetService<NotificationHistoryService>();

            if (backendHistoryService is null || historyService is null)
            {
                StatusLabel.Text = "History-Sync-Service nicht verfügbar.";
                return;
            }

            var result = await backendHistoryService.FetchDetailAsync(apiKey, requestUid);

            if (!result.Ok || result.Item is null)
            {
                StatusLabel.Text = $"Backend-Detail Fehler: HTTP {result.HttpStatusCode} {result.Error}";

                HistoryDetailEditor.Text =
                    "Backend-Details konnten nicht geladen werden." + Environment.NewLine +
                    "HTTP: " + result.HttpStatusCode + Environment.NewLine +
                    "Error: " + result.Error + Environment.NewLine +
                    "Message: " + result.Message;

                return;
            }

            // The single item is wrapped in an array so it goes through the same import path as a
            // full sync.
            await historyService.ImportBackendItemsAsync(new LocalNotificationItem[] { result.Item });

            // Passing the UID makes the reload select the refreshed entry again instead of the
            // first one.
            await ReloadLocalHistoryAsync(
                statusText: $"Backend-Details nachgeladen: {requestUid}",
                selectRequestUid: requestUid);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler beim Detail-Sync: " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the list from the newest 50 local items, selects an entry and shows its details;
    /// statusText, when given, replaces the default status in both the empty and the filled case.
    /// </summary>
    private async Task ReloadLocalHistoryAsync(string? statusText = null, string? selectRequestUid = null)
    {
        try
        {
            var historyService = AppServices.Services?.GetService<NotificationHistoryService>();

            if (historyService is null)
            {
                StatusLabel.Text = "Historie-Service nicht verfügbar.";
                return;
            }

            var items = await historyService.GetLatestAsync(50);

            _historyViewItems = items.Select(HistoryListItemViewModel.FromItem).ToList();
            HistoryCollectionView.ItemsSource = _historyViewItems;

            // An empty list shows a placeholder in the detail editor and leaves nothing selected.
            if (_historyViewItems.Count == 0)
            {
                HistoryDetailEditor.Text = "Keine lokalen Historien-Einträge vorhanden.";
                StatusLabel.Text = statusText ?? "Historie leer.";
                return;
            }

            HistoryListItemViewModel? selectedItem = null;

            if (!string.IsNullOrWhiteSpace(selectRequestUid))
            {
                // Matching ignores case; if no item has the UID, the first item is used instead.
                selectedItem = _historyViewItems.FirstOrDefault(x =>
                    string.Equals(x.Item.RequestUid, selectRequestUid, StringComparison.OrdinalIgnoreCase));
            }

            selectedItem ??= _historyViewItems[0];
            HistoryCollectionView.SelectedItem = selectedItem;

            // Details are shown explicitly so the editor is filled even if setting SelectedItem
            // raises no selection event.
            ShowHistoryDetail(selectedItem.Item);
            StatusLabel.Text = statusText ?? $"Historie geladen: {_historyViewItems.Count}";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler beim Laden der Historie: " + ex.Message;
        }
    }

    private void OnHistorySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection
            .OfType<HistoryListItemViewModel>()
            .FirstOrDefault();

        // An empty selection, such as after deselecting, leaves the previous details in the
        // editor.
        if (selected is null)
        {
            return;
        }

        ShowHistoryDetail(selected.Item);
    }

    private void ShowHistoryDetail(LocalNotificationItem item)
    {
        HistoryDetailEditor.Text = BuildHistoryDetailText(item);
    }

    /// <summary>
    /// Builds the multi-line detail text: a heading, both UTC timestamps or "-", title and message,
    /// optional identifiers, then the data section.
    /// </summary>
    private static string BuildHistoryDetailText(LocalNotificationItem item)
    {
        var builder = new StringBuilder();

        var isOpened = item.OpenedAtUtc is not null;
        var isSynced = string.Equals(item.Direction, "synced", StringComparison.OrdinalIgnoreCase);
        // "synced" (any case) takes priority over opened, e.g. a synced item with OpenedAtUtc set
        // is still headed "SERVER-HISTORIE"; otherwise a non-null OpenedAtUtc gives "GEÖFFNET".
        builder.AppendLine(isSynced ? "SERVER-HISTORIE" : isOpened ? "GEÖFFNET" : "EMPFANGEN");

        if (item.ReceivedAtUtc is not null)
        {
            // Timestamps use a fixed year-month-day, 24-hour format, e.g. "2024-03-05 14:07:09".
            builder.AppendLine($"Empfangen UTC: {item.ReceivedAtUtc:yyyy-MM-dd HH:mm:ss}");
        }
        else
        {
            builder.AppendLine("Empfangen UTC: -");
        }

        if (item.OpenedAtUtc is not null)
        {
            builder.AppendLine($"Geöffnet UTC: {item.OpenedAtUtc:yyyy-MM-dd HH:mm:ss}");
        }
        else
        {
            builder.AppendLine("Geöffnet UTC: -");
        }

        builder.AppendLine();
        builder.AppendLine($"Titel: {item.Title}");
        builder.AppendLine($"Nachricht: {item.Message}");

        // Each identifier line is written only when its value is not blank, so the text has no
        // empty "ID:" lines.
        if (!string.IsNullOrWhiteSpace(item.RequestId))
        {
            builder.AppendLine($"Request ID: {item.RequestId}");
        }

        if (!string.IsNullOrWhiteSpace(item.RequestUid))
        {
            builder.AppendLine($"Request UID: {item.RequestUid}");
        }

        if (!string.IsNullOrWhiteSpace(item.ExternalId))
        {
            builder.AppendLine($"External ID: {item.ExternalId}");
        }

        if (!string.IsNullOrWhiteSpace(item.Source))
        {
            builder.AppendLine($"Source: {item.Source}");
        }

        if (!string.IsNullOrWhiteSpace(item.Type))
        {
            builder.AppendLine($"Type: {item.Type}");
        }

        // The data section is appended last, after the identifier lines.
        AppendVisibleHistoryData(builder, item.Data);

        return builder.ToString();
    }
}
