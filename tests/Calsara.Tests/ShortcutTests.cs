/*
 * Tests for global shortcuts: how HotkeyKeyState turns hook key events into combo strings, how
 * HotkeysManager acts on a dispatched combo, which assignments it refuses, how settings rows
 * capture a combo, and how the permission step reads while the keyboard hook cannot start. Combos
 * are pipe-joined upper-case names with modifiers first, such as SHIFT|CTRL|A, and
 * MacKeyboardLayout renders them as symbols for messages. Dispatch hands a combo to the manager as
 * if the hook had seen it, so no real keyboard is needed. While a Capture callback is set, the
 * combo goes to that callback instead of playing. StoppedHook and StoppedPermission build a
 * manager around a hook that never starts, with the clock, accessibility status and restart
 * supplied by the test.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Native.Hotkeys;
using Calsara.ViewModels;
using Calsara.Views;
using SharpHook.Data;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class ShortcutTests
{
    [Fact]
    public void KeyPressesFormCombosWithTheHookKeyNames()
    {
        var state = new HotkeyKeyState();
        // A modifier pressed alone yields no combo.
        Assert.Null(state.Press(KeyCode.VcLeftControl, EventMask.LeftCtrl));
        // Shift is listed before Ctrl in the combo string.
        Assert.Equal("SHIFT|CTRL|A", state.Press(KeyCode.VcA, EventMask.LeftCtrl | EventMask.LeftShift));
        // Pressing A again while it is still held yields nothing until the key is released.
        Assert.Null(state.Press(KeyCode.VcA, EventMask.LeftCtrl));
        state.Release(KeyCode.VcA);
        Assert.Equal("F12", state.Press(KeyCode.VcF12, EventMask.None));
        // Escape with no modifiers yields the unbind marker rather than a combo.
        Assert.Equal("UNBIND_HOTKEY", state.Press(KeyCode.VcEscape, EventMask.None));
        // With a null layout argument, SHIFT|CTRL|A is formatted as ⇧⌃A.
        Assert.Equal("⇧⌃A", MacKeyboardLayout.FormatHotkey("SHIFT|CTRL|A", null));
    }

    [AvaloniaFact]
    public async Task CombosStopPlayOrReportAConflict()
    {
        string storage = FreshStorage();
        var hotkeys = Get<HotkeysManager>();
        var engine = Get<ISoundEngine>();
        var solo = AddClip("Solo", Wav(storage, 5, "a.wav", 1), hotkey: "CTRL|S");
        AddClip("Twin one", Wav(storage, 5, "b.wav", 2), hotkey: "CTRL|T");
        AddClip("Twin two", Wav(storage, 5, "c.wav", 3), hotkey: "CTRL|T");

        // Two clips share CTRL|T, so neither plays; F12 is the stop combo in this config and ends
        // playback at once.
        hotkeys.Dispatch("CTRL|T");
        Assert.False(engine.HasActivity);
        hotkeys.Dispatch("CTRL|S");
        await Until(() => engine.CurrentlyPlaying.Contains(solo));
        hotkeys.Dispatch("F12");
        Assert.False(engine.HasActivity);

        string? captured = null;
        // While Capture is set, the dispatched combo goes to the callback and nothing plays.
        hotkeys.Capture = combo => captured = combo;
        hotkeys.Dispatch("CTRL|S");
        Assert.Equal(("CTRL|S", false), (captured, engine.HasActivity));
        Assert.True(hotkeys.IsAvailable);
    }

    [Fact]
    public void AssignmentRefusesTakenAndReservedCombos()
    {
        string storage = FreshStorage();
        var hotkeys = Get<HotkeysManager>();
        var clip = AddClip("Mine", Wav(storage, 0.1), hotkey: "ALT|M");
        // AssignmentError returns null when a combo may be used and a localisation key otherwise:
        // the clip's own combo is allowed, another id gets HotkeyInUse, F12 belongs to the stop
        // shortcut, and CMD|Q is reserved.
        Assert.Null(hotkeys.AssignmentError(clip.Id, "ALT|M"));
        Assert.Equal("HotkeyInUse", hotkeys.AssignmentError("other", "ALT|M"));
        Assert.Equal("HotkeyInUse", hotkeys.AssignmentError("other", "F12"));
        Assert.Null(hotkeys.AssignmentError(HotkeysManager.StopId, "F12"));
        Assert.Equal("HotkeyReserved", hotkeys.AssignmentError("other", "CMD|Q"));
        // Removing the clip frees its combo for others.
        Get<Calsara.Helpers.SoundClipManager>().RemoveSoundClip(clip.Id);
        Assert.Null(hotkeys.AssignmentError("other", "ALT|M"));
    }

    [AvaloniaFact]
    public void SettingsCaptureSavesRefusesAndClears()
    {
        string storage = FreshStorage();
        var first = AddClip("First", Wav(storage, 0.1, "a.wav", 1), hotkey: "CTRL|1");
        var second = AddClip("Second", Wav(storage, 0.1, "b.wav", 2));
        var settings = new SettingsViewModel { Section = (int)SettingsSection.Shortcuts };
        var hotkeys = Get<HotkeysManager>();
        // The stop shortcut's row comes first, followed by the clips' rows.
        Assert.Equal(["MASTER_STOP_SOUND_HOTKEY", first.Id, second.Id], settings.ShortcutRows.Select(row => row.Id));
        var row = settings.ShortcutRows[2];

        // Each Capture call arms one row, and the next dispatched combo ends it with a message on
        // that row.
        settings.Capture(row);
        Assert.True(row.IsCapturing);
        hotkeys.Dispatch("CTRL|1");
        // CTRL|1 belongs to First, so the message names both the symbol form and the owning clip.
        Assert.Equal(Localizer.Instance.Format("SetKeyInUse", "⌃1", "First"), row.Message);
        settings.Capture(row);
        hotkeys.Dispatch("CMD|Q");
        Assert.Equal(Localizer.Instance.Format("SetKeyReserved", "⌘Q"), row.Message);
        settings.Capture(row);
        // A free combo is saved onto the clip, and the manager's Capture is cleared afterwards.
        hotkeys.Dispatch("CTRL|2");
        Assert.Equal(("CTRL|2", Localizer.Instance["SetSaved"]), (second.Hotkey, row.Message));
        Assert.Null(hotkeys.Capture);

        settings.Capture(settings.ShortcutRows[0]);
        // The unbind marker on the stop row sets the global stop combo to an empty string.
        hotkeys.Dispatch("UNBIND_HOTKEY");
        Assert.Equal("", Get<ConfigManager>().Config.GlobalKillAudioHotkey);
        settings.Dispose();
    }

    [AvaloniaFact]
    public void SpaceCapturedInTheSettingsWindowStaysCaptured()
    {
        FreshStorage();
        var settings = new SettingsViewModel { Section = (int)SettingsSection.Shortcuts };
        var window = new SettingsWindow { DataContext = settings };
        window.Show();
        var row = settings.ShortcutRows[0];
        // The stop row's button is focused, so the first Space press starts capture like a click
        // and the second is recorded as SPACE and saved.
        window.GetVisualDescendants().OfType<Button>().First(button => button.DataContext == row).Focus();
        void PressSpace()
        {
            window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
            Dispatcher.UIThread.RunJobs();
            window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
            Dispatcher.UIThread.RunJobs();
        }

        PressSpace();
        Assert.True(row.IsCapturing);
        PressSpace();
        Assert.Equal(("SPACE", false, Localizer.Instance["SetSaved"]), (row.Key, row.IsCapturing, row.Message));
        window.Close();
    }

    /// <summary>A keyboard hook that does not start.</summary>
    private sealed class StoppedHook : IKeyboardHook
    {
        /// <summary>
        /// Reports itself unavailable and ignores every handler, so the manager never receives a
        /// combo from it.
        /// </summary>
        public bool IsAvailable => false;
        public event EventHandler? AvailabilityChanged { add { } remove { } }
        public event EventHandler<string>? ComboPressed { add { } remove { } }
        public bool Start() => false;
    }

    /// <summary>
    /// Builds a ShortcutPermission around a manager on the stopped hook; the test supplies the
    /// accessibility status, the clock and the restart action, and the second delegate does
    /// nothing.
    /// </summary>
    private static ShortcutPermission StoppedPermission(Func<PermissionStatus> accessibility, Func<DateTime> now, Action restart)
    {
        var hotkeys = new HotkeysManager(new StoppedHook(), Get<ConfigManager>(), Get<SoundClipManager>(), Get<ISoundEngine>(), null);
        return new ShortcutPermission(accessibility, () => { }, () => hotkeys, restart, now);
    }

    [AvaloniaFact]
    public async Task SettingsShowsThePermissionStepAsThePollChangesIt()
    {
        FreshStorage();
        var now = DateTime.UtcNow;
        // Accessibility is granted but the hook is not running, so at first the step reads as
        // starting and the button is hidden.
        var settings = new SettingsViewModel(StoppedPermission(() => PermissionStatus.Granted, () => now, () => { }));
        var window = new SettingsWindow { DataContext = settings };
        window.Show();
        settings.Section = (int)SettingsSection.Shortcuts;
        var step = window.FindControl<TextBlock>("settings_PermissionStep")!;
        var grant = window.FindControl<Button>("settings_Grant")!;
        Assert.Equal((Localizer.Instance["SetShortcutsStarting"], false), (step.Text, grant.IsVisible));

        // Moving the test clock forward by RestartDelay turns the step into a restart prompt with
        // a visible restart button once the settings poll notices it.
        now += ShortcutPermission.RestartDelay;
        await Until(() => step.Text == Localizer.Instance["SetShortcutsRestart"]);
        Assert.Equal((Localizer.Instance["SetRestartApp"], true), (grant.Content, grant.IsVisible));
        window.Close();
    }

    [AvaloniaFact]
    public void SetupOffersEachPermissionStepsButtonRestartIncluded()
    {
        FreshStorage();
        // These locals are captured by the delegates, letting the test change accessibility and
        // time and count restarts.
        var (accessibility, now, restarts) = (PermissionStatus.Denied, DateTime.UtcNow, 0);
        var setup = new SetupViewModel(StoppedPermission(() => accessibility, () => now, () => restarts++));
        var window = new SetupWindow { DataContext = setup };
        window.Show();
        // Two Later calls move from the profile step through devices to the shortcuts step.
        setup.Later();
        setup.Later();
        var step = window.FindControl<TextBlock>("setup_PermissionStep")!;
        var grant = window.FindControl<Button>("setup_Grant")!;
        // With accessibility denied, the button opens the accessibility settings.
        Assert.Equal((Localizer.Instance["SetOpenAccessibility"], true), (grant.Content, grant.IsVisible));

        accessibility = PermissionStatus.Granted;
        // Once access is granted, pressing the button moves the step to starting and hides the
        // button.
        setup.GrantPermission();
        Assert.Equal((Localizer.Instance["SetShortcutsStarting"], false), (step.Text, grant.IsVisible));
        now += ShortcutPermission.RestartDelay;
        // Leaving and re-entering the step shows the state for the advanced clock: the button
        // becomes a restart, and pressing it calls the restart action once.
        setup.Back();
        setup.Later();
        Assert.Equal((Localizer.Instance["SetShortcutsRestart"], Localizer.Instance["SetRestartApp"], true), (step.Text, grant.Content, grant.IsVisible));
        setup.GrantPermission();
        Assert.Equal(1, restarts);
        window.Close();
    }
}
