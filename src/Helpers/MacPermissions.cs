using System.Diagnostics;

namespace Calsara.Helpers;

public enum PermissionStatus
{
    Granted,
    Denied,
    Unknown,
}

/// <summary>
/// The macOS privacy permissions. They exist only on macOS: elsewhere nothing is withheld, so they
/// read Granted and no macOS call is made. On macOS their state can't be read from here.
/// </summary>
public static class MacPermissions
{
    public static PermissionStatus Accessibility() => OperatingSystem.IsMacOS() ? PermissionStatus.Unknown : PermissionStatus.Granted;

    public static PermissionStatus Microphone() => OperatingSystem.IsMacOS() ? PermissionStatus.Unknown : PermissionStatus.Granted;

    public static void OpenAccessibilitySettings()
    {
        if (OperatingSystem.IsMacOS())
            Process.Start("open", "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility");
    }
}
