using Avalonia.Threading;
using Calsara.Helpers;
using Calsara.Localization;

namespace Calsara.Native.Hotkeys;

/// <summary>
/// Dispatches global shortcuts: the stop combo stops all audio, a combo of exactly one live clip
/// plays it. While a capture is set, combos go to it instead.
/// </summary>
public sealed class HotkeysManager
{
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "CMD|Q", "CMD|W", "CMD|H", "CMD|M", "CMD|TAB", "CMD|SPACE", "CMD|C", "CMD|V", "CMD|X", "CMD|Z", "CMD|A", "ALT|CMD|ESCAPE",
    };

    /// <summary>The id under which the stop-all shortcut is listed beside the clips.</summary>
    public const string StopId = "MASTER_STOP_SOUND_HOTKEY";

    private readonly IKeyboardHook keyboard;
    private readonly ConfigManager config;
    private readonly SoundClipManager clips;
    private readonly ISoundEngine engine;
    private readonly WindowManager? windows;

    public HotkeysManager(IKeyboardHook keyboard, ConfigManager config, SoundClipManager clips, ISoundEngine engine, WindowManager? windows)
    {
        (this.keyboard, this.config, this.clips, this.engine, this.windows) = (keyboard, config, clips, engine, windows);
        keyboard.ComboPressed += (_, combo) => Dispatcher.UIThread.Post(() => Dispatch(combo));
    }

    public bool IsAvailable => keyboard.IsAvailable;

    /// <summary>Receives the next combos instead of the dispatch, while set.</summary>
    public Action<string>? Capture { get; set; }

    public bool Retry() => keyboard.Start();

    internal void Dispatch(string combo)
    {
        if (Capture is { } capture)
        {
            capture(combo);
            return;
        }
        if (combo == config.Config.GlobalKillAudioHotkey)
        {
            engine.Reset();
            return;
        }
        var matches = clips.SoundClips.Values.Where(clip => clip.Hotkey == combo).Take(2).ToArray();
        if (matches.Length == 1)
            engine.Play(matches[0]);
        else if (matches.Length > 1)
            windows?.ShowErrorString(Localizer.Instance["HotkeyConflict"]);
    }

    /// <summary>Null when the clip may take the combo, else the catalog key of the refusal.</summary>
    public string? AssignmentError(string clipId, string? hotkey)
    {
        if (string.IsNullOrEmpty(hotkey))
            return null;
        if (Reserved.Contains(hotkey))
            return "HotkeyReserved";
        bool taken = (hotkey == config.Config.GlobalKillAudioHotkey && clipId != StopId)
            || clips.SoundClips.Values.Any(clip => clip.Id != clipId && clip.Hotkey == hotkey);
        return taken ? "HotkeyInUse" : null;
    }
}
