/*
 * Loads options.json once, at construction, and falls back to default settings when the file is
 * missing, empty or unreadable. The grid settings are corrected before the config is exposed.
 * Saving corrects the new Config, writes it, then swaps it in and raises PropertyChanged, so
 * listeners see the object that was stored.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Calsara.Models;
using Calsara.ViewModels;

namespace Calsara.Helpers;

/// <summary>Holds the live Config and saves it to options.json.</summary>
public sealed class ConfigManager : INotifyPropertyChanged
{
    private const string FileName = "options.json";
    private readonly JsonIoManager json;

    public ConfigManager(JsonIoManager json)
    {
        this.json = json;
        Config? loaded = null;
        // ConvertObjectsFromJSON returns null for empty text, so a missing file also falls through
        // to the default Config below.
        try { loaded = json.ConvertObjectsFromJSON<Config>(json.RetrieveJSONFromFile(FileName)); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { Trace.TraceError("Settings could not be read: {0}", ex.GetType().Name); }
        Config = loaded ?? new Config();
        Config.ValidateAndCorrectGridLayoutSettings();
        Config.ApplyGridSizing();
    }

    public Config Config { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SaveAndOverwriteConfig(Config config)
    {
        config.ValidateAndCorrectGridLayoutSettings();
        config.ApplyGridSizing();
        // If the write throws, Config keeps the old object and no change is raised.
        json.WriteJSONToFile(FileName, json.ConvertObjectsToJSON(config));
        Config = config;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Config)));
    }

    /// <summary>One row of tiles per board row, one tile per cell.</summary>
    public List<GridItemRow> GetGridLayout() =>
        [.. Config.GridSoundClipIds.Select((ids, row) =>
            new GridItemRow([.. ids.Select((id, column) => new SoundBoardGridItemViewModel(row, column, id))]))];
}
