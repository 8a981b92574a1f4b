/*
 * Builds the whole page in code as a scrolling stack of bordered cards, keeps the controls that
 * other class members read or update in fields, and wires button clicks and history selection to
 * handlers of this class; the diagnostics panel starts hidden.
 */
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics.CodeAnalysis;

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
    /// <summary>
    /// Item order sets the index: 0 is all entries, 1 today, 2 last seven days.
    /// </summary>
    private Picker StatisticsRangePicker;
    private CollectionView HistoryCollectionView;
    private Editor HistoryDetailEditor;
    private Button DiagnosticsToggleButton;
    private VerticalStackLayout DiagnosticsContentLayout;
    private Editor TokenEditor;

    /// <summary>
    /// Tells nullable analysis that every listed field is assigned here, so each must really be set
    /// in this method.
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
}
