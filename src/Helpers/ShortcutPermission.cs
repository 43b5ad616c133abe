using System.ComponentModel;
using Calsara.Native.Hotkeys;
using Calsara.Localization;

namespace Calsara.Helpers;

/// <summary>
/// Guided permission flow for global shortcuts: request Accessibility, retry the
/// hotkey listener, and offer a restart when the listener still does not come on.
/// </summary>
public sealed class ShortcutPermission : INotifyPropertyChanged
{
    /// <summary>
    /// How long to show "Starting…" after a retry before offering Restart.
    /// </summary>
    public static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(3);

    private readonly Func<PermissionStatus> accessibilityPermission;
    private readonly Action requestAccessibility;
    private readonly Func<HotkeysManager> hotkeys;
    private readonly Action restart;
    private readonly Func<DateTime> now;

    private DateTime? retriedAt;
    private bool accessibilityPrompted;

    public ShortcutPermission(
        Func<PermissionStatus>? accessibilityPermission = null,
        Action? requestAccessibility = null,
        Func<HotkeysManager>? hotkeys = null,
        Action? restart = null,
        Func<DateTime>? now = null)
    {
        // The default resolves the manager from Splat on each use rather than
        // capturing it at construction.
        this.hotkeys = hotkeys ?? (() => Splat.Locator.Current.GetService<HotkeysManager>()!);
        this.accessibilityPermission = accessibilityPermission ?? MacPermissions.Accessibility;
        this.requestAccessibility = requestAccessibility ?? MacPermissions.OpenAccessibilitySettings;
        this.restart = restart ?? (() => (Avalonia.Application.Current as App)?.Restart());
        this.now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Whether the hotkey manager reports its listener as available.
    /// </summary>
    public bool IsAvailable => hotkeys().IsAvailable;

    public ShortcutStep Step
    {
        get
        {
            // Availability is checked first, so a running listener reports Ready even if the
            // permission status reads as not granted.
            if (IsAvailable)
            {
                return ShortcutStep.Ready;
            }

            if (accessibilityPermission() != PermissionStatus.Granted)
            {
                return ShortcutStep.Accessibility;
            }

            // Only once RestartDelay has passed since the last retry is a
            // restart offered.
            if (retriedAt is { } started && now() - started >= RestartDelay)
            {
                return ShortcutStep.Restart;
            }

            return ShortcutStep.Starting;
        }
    }

    public string StepText => Step switch
    {
        ShortcutStep.Accessibility => Localizer.Instance["SetShortcutsNeedAccessibility"],
        ShortcutStep.Starting => Localizer.Instance["SetShortcutsStarting"],
        ShortcutStep.Restart => Localizer.Instance["SetShortcutsRestart"],
        _ => "",
    };

    public string ButtonText => Step switch
    {
        ShortcutStep.Accessibility => Localizer.Instance["SetOpenAccessibility"],
        // Not shown while Starting.
        ShortcutStep.Restart => Localizer.Instance["SetRestartApp"],
        _ => "",
    };

    /// <summary>
    /// Only while Accessibility permission is missing.
    /// </summary>
    public bool ShowAccessibilityHelp => Step == ShortcutStep.Accessibility;

    /// <summary>
    /// Without Accessibility: retry the listener once, then open the
    /// Accessibility pane. With it: restart when the Restart step is reached,
    /// otherwise retry the listener.
    /// </summary>
    public void Grant()
    {
        GrantStep();
        Notify();
    }

    private void GrantStep()
    {
        if (accessibilityPermission() != PermissionStatus.Granted)
        {
            GrantAccessibility();
            return;
        }

        // Step re-reads availability and the clock, so a listener that came on since the last poll
        // is not restarted.
        if (Step == ShortcutStep.Restart)
        {
            restart();
            return;
        }

        Retry();
    }

    /// <summary>
    /// A permission can be granted in System Settings while this window is
    /// open; pick up whatever appeared.
    /// </summary>
    public void Poll()
    {
        PollStep();
        Notify();
    }

    private void PollStep()
    {
        if (IsAvailable)
        {
            // Clearing the retry time here and below means the next retry starts a fresh
            // RestartDelay window instead of jumping straight to Restart.
            retriedAt = null;
            return;
        }

        if (accessibilityPermission() != PermissionStatus.Granted)
        {
            retriedAt = null;
            return;
        }

        // Retry only once; further Grant clicks still retry.
        if (retriedAt is null)
        {
            // This fires only when no retry time is recorded. A permission that appears while the
            // window is open therefore gets exactly one automatic retry until the listener comes
            // on or the permission goes away again.
            Retry();
        }
    }

    /// <summary>
    /// Step also follows the listener, the permission and the clock, so every Poll and Grant tells
    /// the bindings to read the step, its texts and flags again.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    public event PropertyChangedEventHandler? PropertyChanged;

    private void GrantAccessibility()
    {
        // The first call asks the listener to retry and, if that reports success, stops there
        // without opening settings. After one such success, every later call goes straight to the
        // Accessibility pane. A failed retry opens the pane at once and leaves the flag unset, so
        // the next call retries again.
        if (!accessibilityPrompted && hotkeys().Retry())
        {
            accessibilityPrompted = true;
            return;
        }

        requestAccessibility();
    }

    private void Retry()
    {
        // Setting the time before the retry starts the RestartDelay window, whatever the retry
        // returns.
        retriedAt = now();
        hotkeys().Retry();
    }
}

public enum ShortcutStep
{
    /// <summary>A listener is running.</summary>
    Ready,

    /// <summary>
    /// A retry was sent; waiting up to RestartDelay for the listener to come on.
    /// </summary>
    Starting,

    /// <summary>Accessibility permission is missing.</summary>
    Accessibility,

    /// <summary>
    /// The listener did not come on within RestartDelay after a retry; offer
    /// to relaunch the app.
    /// </summary>
    Restart,
}
