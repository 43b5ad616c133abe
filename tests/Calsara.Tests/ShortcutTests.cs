using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Native.Hotkeys;
using Calsara.ViewModels;
using SharpHook.Data;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class ShortcutTests
{
    [Fact]
    public void KeyPressesFormCombosWithTheHookKeyNames()
    {
        var state = new HotkeyKeyState();
        Assert.Null(state.Press(KeyCode.VcLeftControl, EventMask.LeftCtrl));
        Assert.Equal("SHIFT|CTRL|A", state.Press(KeyCode.VcA, EventMask.LeftCtrl | EventMask.LeftShift));
        Assert.Null(state.Press(KeyCode.VcA, EventMask.LeftCtrl));
        state.Release(KeyCode.VcA);
        Assert.Equal("F12", state.Press(KeyCode.VcF12, EventMask.None));
        Assert.Equal("UNBIND_HOTKEY", state.Press(KeyCode.VcEscape, EventMask.None));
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

        hotkeys.Dispatch("CTRL|T");
        Assert.False(engine.HasActivity);
        hotkeys.Dispatch("CTRL|S");
        await Until(() => engine.CurrentlyPlaying.Contains(solo));
        hotkeys.Dispatch("F12");
        Assert.False(engine.HasActivity);

        string? captured = null;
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
        Assert.Null(hotkeys.AssignmentError(clip.Id, "ALT|M"));
        Assert.Equal("HotkeyInUse", hotkeys.AssignmentError("other", "ALT|M"));
        Assert.Equal("HotkeyInUse", hotkeys.AssignmentError("other", "F12"));
        Assert.Null(hotkeys.AssignmentError(HotkeysManager.StopId, "F12"));
        Assert.Equal("HotkeyReserved", hotkeys.AssignmentError("other", "CMD|Q"));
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
        Assert.Equal(["MASTER_STOP_SOUND_HOTKEY", first.Id, second.Id], settings.ShortcutRows.Select(row => row.Id));
        var row = settings.ShortcutRows[2];

        settings.Capture(row);
        Assert.True(row.IsCapturing);
        hotkeys.Dispatch("CTRL|1");
        Assert.Equal(Localizer.Instance.Format("SetKeyInUse", "⌃1", "First"), row.Message);
        settings.Capture(row);
        hotkeys.Dispatch("CMD|Q");
        Assert.Equal(Localizer.Instance.Format("SetKeyReserved", "⌘Q"), row.Message);
        settings.Capture(row);
        hotkeys.Dispatch("CTRL|2");
        Assert.Equal(("CTRL|2", Localizer.Instance["SetSaved"]), (second.Hotkey, row.Message));
        Assert.Null(hotkeys.Capture);

        settings.Capture(settings.ShortcutRows[0]);
        hotkeys.Dispatch("UNBIND_HOTKEY");
        Assert.Equal("", Get<ConfigManager>().Config.GlobalKillAudioHotkey);
        settings.Dispose();
    }
}
