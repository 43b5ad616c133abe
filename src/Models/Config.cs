/*
 * Holds the saved settings. After JSON loading it clamps the board to 1 to 10 rows and columns,
 * reshapes the clip-id grid to match and replaces null strings with defaults. CopyForEditing gives
 * a copy whose grid can be edited without touching the live settings.
 */
using System.Text.Json.Serialization;

namespace Calsara.Models;

/// <summary>
/// The saved settings (options.json). Loading corrects an out-of-range or misshapen board and
/// records that it did so in WasNormalizedOnLoad.
/// </summary>
public sealed class Config : IJsonOnDeserialized
{
    public const int MinimumGridSize = 1;
    public const int MaximumGridSize = 10;

    /// <summary>Rows of clip ids; "" marks an empty tile.</summary>
    public string[][] GridSoundClipIds { get; set; } = [];
    /// <summary>
    /// Null rows or columns count as 5 wherever they are read.
    /// </summary>
    public int? GridRows { get; set; } = 5;
    public int? GridColumns { get; set; } = 5;
    public bool AutoScaleTilesToWindow { get; set; } = true;
    public bool HideTutorial { get; set; }
    public string GlobalKillAudioHotkey { get; set; } = "F12";
    public string OutputDeviceName { get; set; } = "";
    public string PreviewOutputDeviceName { get; set; } = "";
    public bool IntegratedCallAudio { get; set; }
    public bool CallTestPending { get; set; }
    public string CallMicrophoneUid { get; set; } = "";
    public string CallLocalOutputUid { get; set; } = "";
    public int CallSetupRevision { get; set; }
    public bool WelcomeCompleted { get; set; }
    public string AudioSetupCompletedClip { get; set; } = "";
    public bool LaunchAtLoginApplied { get; set; }
    /// <summary>"system", "de" or "en"; read by Localizer.LoadPreference.</summary>
    public string Language { get; set; } = "system";
    /// <summary>"Dark" or "Light", applied by ThemeManager.</summary>
    public string Appearance { get; set; } = "Dark";

    [JsonIgnore]
    public bool WasNormalizedOnLoad { get; private set; }

    public Config CopyForEditing()
    {
        // MemberwiseClone shares the grid arrays, so each row is copied; the other members are
        // strings, bools and ints.
        var copy = (Config)MemberwiseClone();
        copy.GridSoundClipIds = [.. GridSoundClipIds.Select(row => row.ToArray())];
        return copy;
    }

    /// <summary>Brings rows and columns into range; returns whether anything changed.</summary>
    public bool ValidateAndCorrectGridLayoutSettings()
    {
        // GridRows 12 becomes 10 and a null GridRows becomes 5; both report a change because the
        // stored value differed.
        int rows = Math.Clamp(GridRows ?? 5, MinimumGridSize, MaximumGridSize);
        int columns = Math.Clamp(GridColumns ?? 5, MinimumGridSize, MaximumGridSize);
        bool changed = rows != GridRows || columns != GridColumns;
        GridRows = rows;
        GridColumns = columns;
        return changed;
    }

    /// <summary>Resizes GridSoundClipIds to rows x columns; every id keeps its row and column.</summary>
    public bool ApplyGridSizing()
    {
        int rows = GridRows ?? 5, columns = GridColumns ?? 5;
        bool changed = GridSoundClipIds is null || GridSoundClipIds.Length != rows;
        var source = GridSoundClipIds ?? [];
        var grid = new string[rows][];
        for (int row = 0; row < rows; row++)
        {
            // Rows and columns beyond the old grid become empty; a 2x3 grid resized to 3x2 keeps
            // each row's first two ids and adds an empty third row.
            var old = row < source.Length ? source[row] : null;
            changed |= old is null || old.Length != columns;
            grid[row] = new string[columns];
            for (int column = 0; column < columns; column++)
            {
                var id = old is not null && column < old.Length ? old[column] : null;
                // A null id inside an existing row is stored as "" and counts as a change.
                changed |= old is not null && column < old.Length && id is null;
                grid[row][column] = id ?? "";
            }
        }
        GridSoundClipIds = grid;
        return changed;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // Clamping runs first because ApplyGridSizing reads GridRows and GridColumns.
        bool layout = ValidateAndCorrectGridLayoutSettings();
        bool sizing = ApplyGridSizing();
        // The null checks run before the defaults below are applied; nulls in the call, setup,
        // language and appearance strings are replaced without setting the flag.
        WasNormalizedOnLoad = layout | sizing | GlobalKillAudioHotkey is null | OutputDeviceName is null | PreviewOutputDeviceName is null;
        GlobalKillAudioHotkey ??= "";
        OutputDeviceName ??= "";
        PreviewOutputDeviceName ??= "";
        CallMicrophoneUid ??= "";
        CallLocalOutputUid ??= "";
        AudioSetupCompletedClip ??= "";
        Language ??= "system";
        Appearance ??= "Dark";
    }
}
