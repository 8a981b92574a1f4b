// Stand-ins for the MAUI Essentials that the app uses on a phone: the data folder, secure storage
// (a file in the data folder), the clipboard and the app info. MAUI's setters for them are
// internal, so they are put in by reflection.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace GetMeNotified.Host;

internal static class Essentials
{
    public static void Install(string dataDirectory, IClipboard clipboard)
    {
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        Set(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(dataDirectory, "secure_storage.json")));
        Set(typeof(Clipboard), "SetDefault", clipboard);
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(typeof(GetMeNotified.App.MauiProgram).Assembly));
    }

    private static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

internal sealed class HostFileSystem(string dataDirectory) : IFileSystem
{
    public string AppDataDirectory => dataDirectory;

    public string CacheDirectory => Path.Combine(dataDirectory, "cache");

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>
/// Values lie as plain JSON in the data folder, unlike MAUI's SecureStorage, which encrypts them
/// through the platform key store.
/// </summary>
internal sealed class HostSecureStorage(string path) : ISecureStorage
{
    public Task<string?> GetAsync(string key) =>
        Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        var values = Read();
        values[key] = value;
        Write(values);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var values = Read();
        var removed = values.Remove(key);
        Write(values);
        return removed;
    }

    public void RemoveAll() => Write([]);

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    private void Write(Dictionary<string, string> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));
}

public sealed class HostClipboard : IClipboard
{
    public string? Text { get; private set; }

    public bool HasText => !string.IsNullOrEmpty(Text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        Text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(Text);
}

/// <summary>
/// Name, package and version come from the app assembly's own attributes.
/// </summary>
internal sealed class HostAppInfo(Assembly assembly) : IAppInfo
{
    public string PackageName => assembly.GetName().Name ?? "";

    public string Name => assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;

    public string VersionString =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version.ToString();

    public Version Version => assembly.GetName().Version ?? new Version(0, 0);

    public string BuildString => assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";

    /// <summary>
    /// Does nothing here, unlike MAUI, which opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI()
    {
    }

    /// <summary>
    /// Always Light here, unlike MAUI, which reports the system's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}
