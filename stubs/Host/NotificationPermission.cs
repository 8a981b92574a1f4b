// Stand-in for the phone's answer to the notification permission. MAUI's portable
// Permissions.BasePlatformPermission only throws, and MAUI creates Permissions.PostNotifications
// itself, so its check and request are patched once per process to give the phone's answer:
// GETMENOTIFIED_NOTIFICATION_PERMISSION=denied refuses, anything else grants.
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;

namespace GetMeNotified.Host;

internal static class NotificationPermission
{
    public static void Install()
    {
        var harmony = new Harmony("GetMeNotified.Host.NotificationPermission");
        var answer = new HarmonyMethod(typeof(NotificationPermission), nameof(Answer));
        var permission = typeof(Permissions.BasePlatformPermission);

        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), prefix: answer);
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), prefix: answer);
    }

    private static bool Answer(ref Task<PermissionStatus> __result)
    {
        var denied = Environment.GetEnvironmentVariable("GETMENOTIFIED_NOTIFICATION_PERMISSION") == "denied";
        __result = Task.FromResult(denied ? PermissionStatus.Denied : PermissionStatus.Granted);
        return false;
    }
}
