namespace Calsara.Helpers;

/// <summary>Display text of a stored combo such as "CTRL|SHIFT|A", in the Mac's symbols.</summary>
public static class MacKeyboardLayout
{
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal)
    {
        ["SHIFT"] = "⇧", ["RSHIFT"] = "R⇧", ["CTRL"] = "⌃", ["RCTRL"] = "R⌃",
        ["ALT"] = "⌥", ["RALT"] = "R⌥", ["CMD"] = "⌘", ["RCMD"] = "R⌘",
        ["ESCAPE"] = "⎋", ["ENTER"] = "↩", ["SPACE"] = "Space", ["TAB"] = "⇥", ["BACKSPACE"] = "⌫",
        ["UP"] = "↑", ["DOWN"] = "↓", ["LEFT"] = "←", ["RIGHT"] = "→",
    };

    /// <summary>keyNames, when given, names keys the way the current keyboard labels them.</summary>
    public static string FormatHotkey(string hotkey, IReadOnlyDictionary<string, string>? keyNames) =>
        string.Concat(hotkey.Split('|').Select(part =>
            keyNames?.GetValueOrDefault(part) ?? Symbols.GetValueOrDefault(part) ?? part));
}
