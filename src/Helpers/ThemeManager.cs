/*
 * Sets a window's light or dark theme from the saved Appearance and updates it whenever the config
 * reports a change.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Calsara.Helpers;

/// <summary>Applies the saved appearance, light or dark, to a window and follows its changes.</summary>
public static class ThemeManager
{
    /// <summary>
    /// Anything but "Light", including a missing config service, gives Dark.
    /// </summary>
    public static ThemeVariant Current =>
        Locator.Current.GetService<ConfigManager>()?.Config.Appearance == "Light" ? ThemeVariant.Light : ThemeVariant.Dark;

    public static void RegisterWorkspace(Window window)
    {
        window.RequestedThemeVariant = Current;
        if (Locator.Current.GetService<ConfigManager>() is not { } config)
            return;
        PropertyChangedEventHandler follow = (_, _) => window.RequestedThemeVariant = Current;
        config.PropertyChanged += follow;
        // Unsubscribing on close stops the long-lived config from holding the closed window.
        window.Closed += (_, _) => config.PropertyChanged -= follow;
    }
}
