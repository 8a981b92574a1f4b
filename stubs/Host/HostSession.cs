// Stand-in for the phone: starts the real app through MauiProgram.CreateMauiApp(), shows MainPage
// and takes the commands a user would give it.
using GetMeNotified.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;
using Plugin.Firebase.CloudMessaging;

namespace GetMeNotified.Host;

public sealed class HostSession
{
    private static readonly UiThread Ui = new();

    private readonly HostClipboard _clipboard = new();
    private readonly FirebaseCloudMessaging _messaging = new();

    static HostSession()
    {
        DispatcherProvider.SetCurrent(Ui);
        NotificationPermission.Install();
    }

    /// <summary>
    /// The data folder is GETMENOTIFIED_DATA_DIR, else a GetMeNotified folder in the local app data.
    /// </summary>
    public HostSession()
    {
        var dataDirectory = Environment.GetEnvironmentVariable("GETMENOTIFIED_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GetMeNotified");
        Directory.CreateDirectory(dataDirectory);

        Essentials.Install(dataDirectory, _clipboard);
        CrossFirebaseCloudMessaging.Current = _messaging;

        Ui.Run(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            var context = new MauiContext(mauiApp.Services);
            var window = (Window)application.CreateWindow(new ActivationState(context));
            window.Handler = new HostWindowHandler(context);

            var content = ((Shell)window.Page!).CurrentItem.CurrentItem.CurrentItem;
            Page = (MainPage)((IShellContentController)content).GetOrCreateContent();
            ((IPageController)Page).SendAppearing();
        });
    }

    public MainPage Page { get; private set; } = null!;

    /// <summary>
    /// Runs one command line and the page's work that it starts, then returns the screen.
    /// </summary>
    public string Execute(string line)
    {
        var (command, argument) = Split(line.Trim(), ' ');
        string? problem = null;

        Ui.Run(() => problem = command switch
        {
            "tap" => Tap(argument),
            "type" => Type(argument),
            "pick" => Pick(argument),
            "select" => Select(argument),
            "push" => Deliver(argument, _messaging.OnNotificationReceived),
            "open" => Deliver(argument, _messaging.OnNotificationTapped),
            "show" => null,
            _ => $"Unknown command: {command}"
        });

        return problem is null ? Screen() : problem + Environment.NewLine;
    }

    public string Screen() => ScreenText.Render(Page, _clipboard.Text);

    private string? Tap(string text)
    {
        var button = Find<Button>(x => x.Text == text);
        button?.SendClicked();
        return button is null ? $"No button: {text}" : null;
    }

    private string? Type(string argument)
    {
        var (placeholder, text) = Split(argument, '=');
        var entry = Find<Entry>(x => x.Placeholder == placeholder);

        if (entry is not null)
        {
            entry.Text = text;
        }

        return entry is null ? $"No entry: {placeholder}" : null;
    }

    private string? Pick(string argument)
    {
        var picker = Find<Picker>(_ => true);

        if (picker is null || !int.TryParse(argument, out var index) || index < 0 || index >= picker.Items.Count)
        {
            return $"No choice: {argument}";
        }

        picker.SelectedIndex = index;
        return null;
    }

    private string? Select(string argument)
    {
        var list = Find<CollectionView>(_ => true);
        var items = list?.ItemsSource?.Cast<object>().ToList() ?? [];

        if (list is null || !int.TryParse(argument, out var number) || number < 1 || number > items.Count)
        {
            return $"No list item: {argument}";
        }

        list.SelectedItem = items[number - 1];
        return null;
    }

    /// <summary>
    /// Takes "title | body | key=value; key=value".
    /// </summary>
    private static string? Deliver(string argument, Action<FCMNotification> deliver)
    {
        var parts = argument.Split('|', 3, StringSplitOptions.TrimEntries);
        var data = new Dictionary<string, string>();

        foreach (var pair in parts.ElementAtOrDefault(2)?.Split(';', StringSplitOptions.RemoveEmptyEntries) ?? [])
        {
            var (key, value) = Split(pair, '=');
            data[key] = value;
        }

        deliver(new FCMNotification { Title = parts[0], Body = parts.ElementAtOrDefault(1) ?? "", Data = data });
        return null;
    }

    private T? Find<T>(Func<T, bool> match) where T : Element =>
        ScreenText.VisibleElements(Page).OfType<T>().FirstOrDefault(match);

    private static (string, string) Split(string text, char separator)
    {
        var index = text.IndexOf(separator);
        return index < 0 ? (text.Trim(), "") : (text[..index].Trim(), text[(index + 1)..].Trim());
    }

    /// <summary>
    /// The window's handler carries the MauiContext that the Shell needs to build its pages.
    /// </summary>
    private sealed class HostWindowHandler : ElementHandler<IWindow, object>
    {
        public HostWindowHandler(IMauiContext context)
            : base(new PropertyMapper<IWindow, HostWindowHandler>())
        {
            SetMauiContext(context);
        }

        protected override object CreatePlatformElement() => new();
    }
}
