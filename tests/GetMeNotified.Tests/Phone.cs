using GetMeNotified.Host;

// The app keeps static state (its services, the plugin, MAUI's essentials), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GetMeNotified.Tests;

/// <summary>
/// Starts the app in the host's session, in a fresh data folder unless one is given.
/// </summary>
internal static class Phone
{
    public static HostSession Start(string? dataDirectory = null)
    {
        Environment.SetEnvironmentVariable("GETMENOTIFIED_DATA_DIR", dataDirectory ?? Directory.CreateTempSubdirectory("gmn-test").FullName);
        return new HostSession();
    }
}
