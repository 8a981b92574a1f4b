using GetMeNotified.App.Services;
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace GetMeNotified.App;

public partial class MainPage : ContentPage
{
    private Label AppVersionLabel;
    private Label AppInfoDetailLabel;
    private Label NotificationPermissionLabel;
    private Label StatusLabel;
    private Entry LinkCodeEntry;
    private Entry DeviceDisplayNameEntry;
    private Entry HistoryApiKeyEntry;
    private Picker StatisticsRangePicker;
    private CollectionView HistoryCollectionView;
    private Editor HistoryDetailEditor;
    private Button DiagnosticsToggleButton;
    private VerticalStackLayout DiagnosticsContentLayout;
    private Editor TokenEditor;

    public MainPage()
    {
        InitializeComponent();
        AppVersionLabel.Text = AppInfoService.GetVersionText();
        AppInfoDetailLabel.Text = $"{AppInfoService.GetSummaryText()}\nAPI-URL: {BackendApiClient.DefaultApiBaseUrl}";
        // Index 0 is "Alle Einträge", so statistics default to the unfiltered range.
        StatisticsRangePicker.SelectedIndex = 0;
        // Fire-and-forget. It runs after InitializeComponent so the labels exist, and the method
        // catches its own exceptions, so none escape the constructor.
        _ = RefreshNotificationPermissionStatusAsync();
    }

    /// <summary>
    /// Tells the nullable analysis that every listed field is assigned here. Without it, the
    /// constructor would warn about non-nullable fields left unset. Any new field built here must
    /// be added to this list.
    /// </summary>
    [MemberNotNull(
        nameof(AppVersionLabel),
        nameof(AppInfoDetailLabel),
        nameof(NotificationPermissionLabel),
        nameof(StatusLabel),
        nameof(LinkCodeEntry),
        nameof(DeviceDisplayNameEntry),
        nameof(HistoryApiKeyEntry),
        nameof(StatisticsRangePicker),
        nameof(HistoryCollectionView),
        nameof(HistoryDetailEditor),
        nameof(DiagnosticsToggleButton),
        nameof(DiagnosticsContentLayout),
        nameof(TokenEditor))]
    private void InitializeComponent()
    {
        var darkTextColor = Color.FromArgb("#111827");
        var mutedTextColor = Color.FromArgb("#6B7280");
        var cardStrokeColor = Color.FromArgb("#E5E7EB");

        BackgroundColor = Color.FromArgb("#F3F4F6");

        // Header
        AppVersionLabel = new Label
        {
            Text = "Beta-Version",
            FontSize = 12,
            TextColor = Color.FromArgb("#9CA3AF")
        };

        var headerBorder = new Border
        {
            Padding = new Thickness(18),
            BackgroundColor = darkTextColor,
            Stroke = new SolidColorBrush(darkTextColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label
                    {
                        Text = "GetMeNotified",
                        FontSize = 30,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Colors.White
                    },
                    new Label
                    {
                        Text = "Beta-App für Push-Benachrichtigungen, Historie und lokale Auswertungen",
                        FontSize = 14,
                        TextColor = Color.FromArgb("#D1D5DB")
                    },
                    AppVersionLabel
                }
            }
        };

        // App information
        AppInfoDetailLabel = new Label
        {
            Text = "App-Information wird geladen...",
            FontSize = 13,
            TextColor = Color.FromArgb("#4B5563"),
            LineBreakMode = LineBreakMode.WordWrap
        };

        var appInfoTextLayout = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = "Beta-Information",
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#374151")
                },
                AppInfoDetailLabel
            }
        };
        Grid.SetColumn(appInfoTextLayout, 0);

        var refreshAppInfoButton = new Button
        {
            Text = "Aktualisieren",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Start
        };
        refreshAppInfoButton.Clicked += OnRefreshAppInfoClicked;
        Grid.SetColumn(refreshAppInfoButton, 1);

        var appInfoGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        appInfoGrid.Children.Add(appInfoTextLayout);
        appInfoGrid.Children.Add(refreshAppInfoButton);

        NotificationPermissionLabel = new Label
        {
            Text = "Benachrichtigungsstatus wird geprüft...",
            FontSize = 12,
            TextColor = mutedTextColor,
            LineBreakMode = LineBreakMode.WordWrap
        };

        var appInfoBorder = new Border
        {
            Padding = new Thickness(14),
            BackgroundColor = Color.FromArgb("#F9FAFB"),
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    appInfoGrid,
                    NotificationPermissionLabel,
                    new Label
                    {
                        Text = "Hinweis: Diese Beta-App ist noch kein Store-Release. API-Keys, Link-Codes und Token nicht in Screenshots zeigen.",
                        FontSize = 12,
                        TextColor = mutedTextColor,
                        LineBreakMode = LineBreakMode.WordWrap
                    }
                }
            }
        };

        // Current status
        StatusLabel = new Label
        {
            Text = "Bereit",
            FontSize = 14,
            TextColor = darkTextColor,
            LineBreakMode = LineBreakMode.WordWrap
        };

        var statusBorder = new Border
        {
            Padding = new Thickness(14),
            BackgroundColor = Color.FromArgb("#EFF6FF"),
            Stroke = new SolidColorBrush(Color.FromArgb("#BFDBFE")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = "Aktueller Status",
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 14,
                        TextColor = Color.FromArgb("#1E3A8A")
                    },
                    StatusLabel
                }
            }
        };

        // 1. Link device
        LinkCodeEntry = new Entry
        {
            Placeholder = "Link-Code",
            MaxLength = 64,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };

        DeviceDisplayNameEntry = new Entry
        {
            Placeholder = "Gerätename optional",
            Text = "Android Testgerät",
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };

        var linkDeviceButton = new Button { Text = "Gerät verknüpfen" };
        linkDeviceButton.Clicked += OnLinkDeviceClicked;

        var linkDeviceBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = "1. Gerät verbinden",
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = darkTextColor
                    },
                    new Label
                    {
                        Text = "Gib den Link-Code ein, den du für den Kunden oder Testzugang erzeugt hast. Der Code wird nur zum Verknüpfen verwendet.",
                        FontSize = 13,
                        TextColor = mutedTextColor,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    LinkCodeEntry,
                    DeviceDisplayNameEntry,
                    linkDeviceButton
                }
            }
        };

        // 2. Backend history
        HistoryApiKeyEntry = new Entry
        {
            Placeholder = "API-Key nur lokal eingeben",
            IsPassword = true,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };

        var saveApiKeyButton = new Button { Text = "Key speichern" };
        saveApiKeyButton.Clicked += OnSaveHistoryApiKeyClicked;
        Grid.SetColumn(saveApiKeyButton, 0);

        var clearApiKeyButton = new Button { Text = "Key löschen" };
        clearApiKeyButton.Clicked += OnClearHistoryApiKeyClicked;
        Grid.SetColumn(clearApiKeyButton, 1);

        var apiKeyButtonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        apiKeyButtonGrid.Children.Add(saveApiKeyButton);
        apiKeyButtonGrid.Children.Add(clearApiKeyButton);

        var syncHistoryButton = new Button { Text = "Backend-Historie synchronisieren" };
        syncHistoryButton.Clicked += OnSyncBackendHistoryClicked;

        var syncDetailButton = new Button { Text = "Details zum ausgewählten Eintrag nachladen" };
        syncDetailButton.Clicked += OnSyncBackendDetailClicked;

        var backendHistoryBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = "2. Backend-Historie",
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = darkTextColor
                    },
                    new Label
                    {
                        Text = "Der API-Key bleibt lokal auf diesem Gerät. Nicht in Screenshots zeigen und nicht weitergeben.",
                        FontSize = 13,
                        TextColor = mutedTextColor,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    HistoryApiKeyEntry,
                    apiKeyButtonGrid,
                    syncHistoryButton,
                    syncDetailButton
                }
            }
        };

        // 3. Local statistics
        StatisticsRangePicker = new Picker
        {
            Title = "Zeitraum auswählen",
            SelectedIndex = 0
        };
        StatisticsRangePicker.Items.Add("Alle Einträge");
        StatisticsRangePicker.Items.Add("Heute");
        StatisticsRangePicker.Items.Add("Letzte 7 Tage");

        var showStatisticsButton = new Button { Text = "Statistik anzeigen" };
        showStatisticsButton.Clicked += OnShowSelectedStatisticsClicked;

        var statisticsBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = "3. Lokale Statistik",
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = darkTextColor
                    },
                    new Label
                    {
                        Text = "Auswertung aus der lokalen SQLite-Historie: Sales, Umsatz, Störungen, Dauerwerte und Gruppierungen.",
                        FontSize = 13,
                        TextColor = mutedTextColor,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    StatisticsRangePicker,
                    showStatisticsButton
                }
            }
        };

        // 4. Local history
        var historyHeaderTextLayout = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = "4. Lokale Historie",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = darkTextColor
                },
                new Label
                {
                    Text = "Empfangene, geöffnete und synchronisierte Benachrichtigungen.",
                    FontSize = 13,
                    TextColor = mutedTextColor,
                    LineBreakMode = LineBreakMode.WordWrap
                }
            }
        };
        Grid.SetColumn(historyHeaderTextLayout, 0);

        var loadHistoryButton = new Button
        {
            Text = "Laden",
            VerticalOptions = LayoutOptions.Start
        };
        loadHistoryButton.Clicked += OnShowHistoryClicked;
        Grid.SetColumn(loadHistoryButton, 1);

        var historyHeaderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        historyHeaderGrid.Children.Add(historyHeaderTextLayout);
        historyHeaderGrid.Children.Add(loadHistoryButton);

        HistoryCollectionView = new CollectionView
        {
            HeightRequest = 330,
            SelectionMode = SelectionMode.Single,
            EmptyView = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = "Noch keine lokalen Einträge.",
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center
                    },
                    new Label
                    {
                        Text = "Empfangene Pushes oder synchronisierte Backend-Einträge erscheinen hier.",
                        FontSize = 12,
                        TextColor = mutedTextColor,
                        HorizontalTextAlignment = TextAlignment.Center
                    }
                }
            },
            ItemTemplate = new DataTemplate(LoadHistoryItemTemplate)
        };
        HistoryCollectionView.SelectionChanged += OnHistorySelectionChanged;

        var historyBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    historyHeaderGrid,
                    HistoryCollectionView
                }
            }
        };

        // Details
        HistoryDetailEditor = new Editor
        {
            HeightRequest = 620,
            IsReadOnly = true,
            AutoSize = EditorAutoSizeOption.Disabled,
            FontSize = 13
        };

        var detailBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(cardStrokeColor),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = "Details und Auswertung",
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = darkTextColor
                    },
                    new Label
                    {
                        Text = "Hier erscheinen Detaildaten zum gewählten Historien-Eintrag oder die lokale Statistik.",
                        FontSize = 13,
                        TextColor = mutedTextColor,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    HistoryDetailEditor
                }
            }
        };

        // Technical diagnostics
        var diagnosticsTextColor = Color.FromArgb("#92400E");

        var diagnosticsHeaderTextLayout = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = "Technische Diagnose",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = diagnosticsTextColor
                },
                new Label
                {
                    Text = "Nur bei Tests öffnen. FCM-Token, API-Keys und Link-Codes nicht in Screenshots oder Chats zeigen.",
                    FontSize = 13,
                    TextColor = diagnosticsTextColor,
                    LineBreakMode = LineBreakMode.WordWrap
                }
            }
        };
        Grid.SetColumn(diagnosticsHeaderTextLayout, 0);

        DiagnosticsToggleButton = new Button
        {
            Text = "Anzeigen",
            VerticalOptions = LayoutOptions.Start
        };
        DiagnosticsToggleButton.Clicked += OnToggleDiagnosticsClicked;
        Grid.SetColumn(DiagnosticsToggleButton, 1);

        var diagnosticsHeaderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        diagnosticsHeaderGrid.Children.Add(diagnosticsHeaderTextLayout);
        diagnosticsHeaderGrid.Children.Add(DiagnosticsToggleButton);

        TokenEditor = new Editor
        {
            HeightRequest = 170,
            IsReadOnly = true,
            AutoSize = EditorAutoSizeOption.Disabled,
            FontSize = 12
        };

        var getTokenButton = new Button { Text = "FCM prüfen" };
        getTokenButton.Clicked += OnGetTokenClicked;
        Grid.SetColumn(getTokenButton, 0);

        var copyTokenButton = new Button { Text = "Text kopieren" };
        copyTokenButton.Clicked += OnCopyTokenClicked;
        Grid.SetColumn(copyTokenButton, 1);

        var diagnosticsButtonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        diagnosticsButtonGrid.Children.Add(getTokenButton);
        diagnosticsButtonGrid.Children.Add(copyTokenButton);

        DiagnosticsContentLayout = new VerticalStackLayout
        {
            IsVisible = false,
            Spacing = 10,
            Children =
            {
                TokenEditor,
                diagnosticsButtonGrid
            }
        };

        var diagnosticsBorder = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Color.FromArgb("#FFFBEB"),
            Stroke = new SolidColorBrush(Color.FromArgb("#FDE68A")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    diagnosticsHeaderGrid,
                    DiagnosticsContentLayout
                }
            }
        };

        var rootLayout = new VerticalStackLayout
        {
            Padding = new Thickness(18),
            Spacing = 14,
            Children =
            {
                headerBorder,
                appInfoBorder,
                statusBorder,
                linkDeviceBorder,
                backendHistoryBorder,
                statisticsBorder,
                historyBorder,
                detailBorder,
                diagnosticsBorder
            }
        };

        Content = new ScrollView { Content = rootLayout };
    }

    private async void OnGetTokenClicked(object sender, EventArgs e)
    {
        // Checked before the panel is opened. The hint is still written to TokenEditor, so it is
        // visible once the panel is shown.
        if (!AppRuntimeInfo.IsFirebaseRuntimeAvailable)
        {
            TokenEditor.Text = AppRuntimeInfo.FirebaseRuntimeHint;
            StatusLabel.Text = "Firebase-Token nicht verfügbar";
            return;
        }

        SetDiagnosticsVisible(true);
        TokenEditor.Text = "Token-Abfrage läuft...";
        StatusLabel.Text = "Token wird abgefragt";

        try
        {
            var token = await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.GetTokenAsync();
            // A null or blank token is replaced by a hint text, so the editor never ends up empty
            // after a query.
            TokenEditor.Text = string.IsNullOrWhiteSpace(token)
                ? "Kein Token erhalten. Prüfe google-services.json, Firebase-Projekt und Internetverbindung."
                : token;

            StatusLabel.Text = string.IsNullOrWhiteSpace(token) ? "Kein Token" : "Token geladen";
        }
        catch (Exception exception)
        {
            TokenEditor.Text = exception.Message;
            StatusLabel.Text = "Token-Fehler";
        }
    }

    private async void OnCopyTokenClicked(object sender, EventArgs e)
    {
        var tokenText = TokenEditor.Text;
        // Blank text and the fixed placeholder texts are never copied. Only a token, hint or error
        // message reaches the clipboard.
        if (string.IsNullOrWhiteSpace(tokenText)
            || string.Equals(tokenText, "Hier erscheinen Token, Hinweise und Fehler.", StringComparison.Ordinal)
            || string.Equals(tokenText, "Token-Abfrage läuft...", StringComparison.Ordinal))
        {
            StatusLabel.Text = "Kein Text zum Kopieren vorhanden";
            return;
        }

        await Clipboard.SetTextAsync(tokenText.Trim());
        StatusLabel.Text = "Diagnosetext kopiert";
    }

    private void OnToggleDiagnosticsClicked(object sender, EventArgs e)
    {
        SetDiagnosticsVisible(!DiagnosticsContentLayout.IsVisible);
    }

    private void SetDiagnosticsVisible(bool visible)
    {
        DiagnosticsContentLayout.IsVisible = visible;
        DiagnosticsToggleButton.Text = visible ? "Ausblenden" : "Anzeigen";
    }

    private async void OnLinkDeviceClicked(object sender, EventArgs e)
    {
        var linkCode = LinkCodeEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(linkCode))
        {
            // Link-code validation runs before the Firebase check, so a missing code is reported
            // first.
            TokenEditor.Text = "Bitte Link-Code eingeben.";
            StatusLabel.Text = "Link-Code fehlt";
            return;
        }

        if (!AppRuntimeInfo.IsFirebaseRuntimeAvailable)
        {
            TokenEditor.Text = AppRuntimeInfo.FirebaseRuntimeHint;
            StatusLabel.Text = "Push-Token nicht verfügbar";
            return;
        }

        SetDiagnosticsVisible(true);
        TokenEditor.Text = "Push-Token wird geholt...";
        StatusLabel.Text = "Token wird abgefragt";

        try
        {
            var token = await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.GetTokenAsync();
            // Without a token, nothing is saved and the backend is not called.
            if (string.IsNullOrWhiteSpace(token))
            {
                TokenEditor.Text = "Kein Firebase-Push-Token erhalten. Prüfe google-services.json, Firebase-Projekt und Internetverbindung.";
                StatusLabel.Text = "Kein Token";
                return;
            }

            // Link code and device name are stored before the backend call, so they persist even
            // if linking then fails.
            await PreferencesManager.SaveLinkCodeAsync(linkCode);
            await PreferencesManager.SaveDeviceNameAsync(DeviceDisplayNameEntry.Text ?? "Test-Mobilgerät");
            var client = new BackendApiClient();
            // The access key must exist before LinkDeviceAsync, which receives it.
            var apiKey = await PreferencesManager.EnsureHistoryApiKeyAsync();
            var result = await client.LinkDeviceAsync(linkCode, DeviceDisplayNameEntry.Text, token, apiKey);
            // Reached only if LinkDeviceAsync did not throw. On failure no tenant is stored and
            // the link code stays in the entry for a retry.
            await PreferencesManager.SaveTenantIdAsync(result.TenantId);

            TokenEditor.Text = "Gerät erstmalig verknüpft.\n\n"
                + "API-Key: lokales Backend-Zugriffstoken wurde sicher gespeichert\n\n"
                + "Hinweis: Der API-Key wird nicht angezeigt. Achtung, App ist nur in der Early-Beta, es gibt noch kein Release. Rechtliche Hinweise und Datenschutz sind noch nicht final geprüft. Nicht in Screenshots anzeigen und nicht weitergeben.";
            StatusLabel.Text = "Gerät verknüpft";
            // Cleared only after success, so a failed attempt can be retried without retyping.
            LinkCodeEntry.Text = string.Empty;
        }
        catch (Exception exception)
        {
            TokenEditor.Text = exception.Message;
            StatusLabel.Text = "Verknüpfung fehlgeschlagen";
        }
    }


    private async void OnSaveHistoryApiKeyClicked(object sender, EventArgs e)
    {
        var apiKey = HistoryApiKeyEntry.Text?.Trim();

        SetDiagnosticsVisible(true);

        // The panel is opened first, so the validation message is visible.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            TokenEditor.Text = "Bitte API-Key eingeben. Der Wert wird lokal gespeichert.";
            StatusLabel.Text = "API-Key fehlt";
            return;
        }

        await PreferencesManager.SaveHistoryApiKeyAsync(apiKey);
        // The entry is emptied right after saving, so the key does not stay on screen.
        HistoryApiKeyEntry.Text = string.Empty;
        TokenEditor.Text = "API-Key wurde lokal gespeichert. Der Wert wird nicht angezeigt.";
        StatusLabel.Text = "API-Key gespeichert";
    }

    private async void OnClearHistoryApiKeyClicked(object sender, EventArgs e)
    {
        SetDiagnosticsVisible(true);
        await PreferencesManager.ClearHistoryApiKeyAsync();
        HistoryApiKeyEntry.Text = string.Empty;
        TokenEditor.Text = "API-Key wurde lokal gelöscht.";
        StatusLabel.Text = "API-Key gelöscht";
    }

    private async void OnSyncBackendHistoryClicked(object sender, EventArgs e)
    {
        SetDiagnosticsVisible(true);
        TokenEditor.Text = "Backend-Historie wird synchronisiert..." + "\n" + "API-URL: " + TryGetApiBaseUrl();
        StatusLabel.Text = "Synchronisiere...";

        try
        {
            var client = new BackendApiClient();
            var includeDetails = await PreferencesManager.IsHistoryAutoSyncDetailEnabledAsync();
            // Fetches at most 100 entries, with details only when the stored auto-sync setting is
            // on.
            var history = await client.GetHistoryAsync(limit: 100, includeDetails: includeDetails);
            var insertedOrUpdated = await PreferencesManager.SaveBackendHistoryAsync(history);
            // Reloads from the local database rather than showing the fetched list, so earlier
            // local entries appear merged with the synced ones.
            var allItems = await PreferencesManager.GetHistoryItemsAsync(100);

            HistoryCollectionView.ItemsSource = allItems;
            // The item list is replaced, so the selection and the detail text are reset to stay
            // consistent.
            HistoryCollectionView.SelectedItem = null;
            HistoryDetailEditor.Text = string.Empty;
            TokenEditor.Text = $"Backend-Historie synchronisiert.\n\nEmpfangene Einträge: {history.Count}\nLokal gespeichert/aktualisiert: {insertedOrUpdated}\nAPI-URL: {client.GetEffectiveApiBaseUrl()}";
            StatusLabel.Text = $"{insertedOrUpdated} Historien-Einträge synchronisiert";
        }
        catch (Exception exception)
        {
            TokenEditor.Text = $"Backend-Sync fehlgeschlagen: {exception.Message}" + "\n" + "API-URL: " + TryGetApiBaseUrl();
            StatusLabel.Text = "Backend-Fehler";
        }
    }

    private async void OnSyncBackendDetailClicked(object sender, EventArgs e)
    {
        SetDiagnosticsVisible(true);
        var selected = HistoryCollectionView.SelectedItem as BackendHistoryItem;
        if (selected is null)
        {
            HistoryDetailEditor.Text = "Bitte zuerst einen lokalen Historien-Eintrag auswählen. Danach kann das Backend-Detail nachgeladen werden.";
            StatusLabel.Text = "Kein Eintrag ausgewählt";
            return;
        }

        TokenEditor.Text = $"Backend-Details für History-ID {selected.Id} werden geladen...";
        StatusLabel.Text = "Detail wird geladen";

        try
        {
            var client = new BackendApiClient();
            var detail = await client.GetHistoryDetailAsync(selected.Id);
            // A single detail goes through the same upsert as a full sync, so the local row is
            // refreshed in place.
            await PreferencesManager.SaveBackendHistoryAsync(new[] { detail });
            var allItems = await PreferencesManager.GetHistoryItemsAsync(100);
            HistoryCollectionView.ItemsSource = allItems;
            // Setting SelectedItem can raise SelectionChanged, which writes ToDetailText into the
            // detail editor. The next line runs afterwards, so the backend request and response
            // text is what stays shown.
            HistoryCollectionView.SelectedItem = detail;
            HistoryDetailEditor.Text = $"ID: {detail.Id}\nQuelle: {detail.Source}\nStatus: {detail.Status}\nSwagger/Fehler: {detail.LastError ?? "-"}\n\nRequest-Body:\n{detail.RequestBody ?? "-"}\n\nResponse-Body:\n{detail.ResponseBody ?? "-"}";
            TokenEditor.Text = $"Backend-Detail geladen.\nAPI-URL: {client.GetEffectiveApiBaseUrl()}";
            StatusLabel.Text = $"Detail #{detail.Id} geladen";
        }
        catch (Exception exception)
        {
            TokenEditor.Text = $"Backend-Detail fehlgeschlagen: {exception.Message}" + "\n" + "API-URL: " + TryGetApiBaseUrl();
            StatusLabel.Text = "Detail-Fehler";
        }
    }

    /// <summary>
    /// Returns "-" instead of throwing, because it is called from inside catch blocks where a
    /// second exception would escape the async void handler.
    /// </summary>
    private string TryGetApiBaseUrl()
    {
        try
        {
            return new BackendApiClient().GetEffectiveApiBaseUrl();
        }
        catch
        {
            return "-";
        }
    }

    private async void OnShowHistoryClicked(object sender, EventArgs e)
    {
        SetDiagnosticsVisible(true);
        var items = await PreferencesManager.GetHistoryItemsAsync(100);
        HistoryCollectionView.ItemsSource = items;
        HistoryCollectionView.SelectedItem = null;
        HistoryDetailEditor.Text = string.Empty;
        TokenEditor.Text = $"Lokale Historie geladen.\n\nEinträge: {items.Count}";
        StatusLabel.Text = $"{items.Count} Historien-Einträge geladen";
    }

    private void OnShowSelectedStatisticsClicked(object sender, EventArgs e)
    {
        // SelectedIndex is -1 when nothing is chosen. Clamping it to 0 keeps the Items lookup
        // below in range.
        var selectedIndex = StatisticsRangePicker.SelectedIndex < 0 ? 0 : StatisticsRangePicker.SelectedIndex;
        // Statistics only cover what the list currently shows, which is at most 100 items, not the
        // whole database. Before the list has been loaded or synced, ItemsSource is null and the
        // statistics run on an empty array.
        var source = (IEnumerable<BackendHistoryItem>?)HistoryCollectionView.ItemsSource ?? Array.Empty<BackendHistoryItem>();
        var filtered = MessageStatisticsService.FilterForRange(source, selectedIndex);
        var statistics = MessageStatisticsService.BuildStatistics(filtered);
        // Uses the same clamped index, so the title always matches the range that was filtered.
        var title = StatisticsRangePicker.Items[selectedIndex];

        // Diagnostics are collapsed before the popup opens. The summary text is still written to
        // TokenEditor below.
        SetDiagnosticsVisible(false);

        MessageStatisticsPopup.Show(title, MessageStatisticsService.BuildSummaryText(statistics), MessageStatisticsService.BuildDetailedText(statistics), filtered);

        TokenEditor.Text = $"Statistik geöffnet: {title}\n\nEinträge im Zeitraum: {filtered.Count}";
        StatusLabel.Text = "Statistik geöffnet";
    }

    private void OnHistorySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Single selection mode. Deselecting yields null, and the detail editor is then cleared.
        var selected = e.CurrentSelection.FirstOrDefault() as BackendHistoryItem;
        HistoryDetailEditor.Text = selected?.ToDetailText() ?? string.Empty;
    }

    private async Task RefreshNotificationPermissionStatusAsync()
    {
        try
        {
            var status = await MobilePushService.GetNotificationPermissionStatusAsync();
            var summary = MobilePushService.GetSummaryText(status);

            if (NotificationPermissionLabel is not null)
            {
                // Any status other than Granted or Unknown gets the fixed "not allowed" text
                // instead of the service summary.
                NotificationPermissionLabel.Text = status switch
                {
                    NotificationPermissionStatus.Granted => summary,
                    NotificationPermissionStatus.Unknown => summary,
                    _ => "Benachrichtigungen sind nicht erlaubt. Bitte Erlaubnis erteilen oder in den Einstellungen aktivieren."
                };
            }

            // StatusLabel is overwritten here, so this result replaces "Bereit" shortly after the
            // page starts.
            StatusLabel.Text = status switch
            {
                NotificationPermissionStatus.Granted => "Benachrichtigungen erlaubt",
                NotificationPermissionStatus.Unknown => "Benachrichtigungsstatus unbekannt",
                _ => "Benachrichtigungen nicht erlaubt"
            };
        }
        catch (Exception exception)
        {
            if (NotificationPermissionLabel is not null)
            {
                NotificationPermissionLabel.Text = $"Benachrichtigungsstatus konnte nicht geprüft werden: {exception.Message}";
            }

            StatusLabel.Text = "Statusprüfung fehlgeschlagen";
        }
    }
}
