/*
 * Opens a support mail draft through the window's launcher. If the launch returns false or throws
 * either of the two caught exception types, it logs only the exception type and shows a localized
 * error.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Calsara.Localization;

namespace Calsara.Helpers;

public static class AppHelp
{
    /// <summary>Opens a support e-mail in the user's mail program; a failure is shown.</summary>
    public static async void OpenSupport(Window window)
    {
        bool opened = false;
        try { opened = await window.Launcher.LaunchUriAsync(new Uri("mailto:?subject=CALSARA%20support")); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { Trace.TraceWarning("Support could not be opened: {0}", ex.GetType().Name); }
        if (!opened)
            Locator.Current.GetService<WindowManager>()?.ShowErrorString(Localizer.Instance["HelpOpenFailed"]);
    }
}
