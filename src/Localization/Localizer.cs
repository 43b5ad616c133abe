using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Calsara.Localization;

/// <summary>Mehrsprachigkeit: liefert die Oberflächentexte auf Deutsch oder Englisch und meldet Sprachwechsel über PropertyChanged.</summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>
    /// The system language is captured once at type initialisation; later changes to the thread
    /// culture do not affect it.
    /// </summary>
    private static readonly string SystemLanguage = ResolveLanguage(CultureInfo.CurrentUICulture.Name);

    public static Localizer Instance { get; } = new();

    private string _language = SystemLanguage;

    public string Language => _language;

    /// <summary>
    /// Unknown keys return the key itself, so a missing catalog entry shows up on screen instead of
    /// failing.
    /// </summary>
    public string this[string key] => TextCatalog.Entries.TryGetValue(key, out var entry) ? _language == "de" ? entry.De : entry.En : key;

    /// <summary>Jeder Sprach-Tag (z.B. "de-DE", "de-CH", "de") wird auf die Oberflächensprache "de" abgebildet, alle übrigen auf "en".</summary>
    public static string ResolveLanguage(string? language) => language?.Split('-', '_')[0].Equals("de", StringComparison.OrdinalIgnoreCase) == true ? "de" : "en";

    public string GetDefaultLanguage() => SystemLanguage;

    /// <summary>
    /// Formatting uses the current culture for numbers and dates, independent of the chosen
    /// interface language.
    /// </summary>
    public string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, this[key], values);

    /// <summary>Stellt die Oberflächensprache um; "system" oder ein leerer Wert verwendet die Spracheinstellung des Betriebssystems, jede andere Sprache wird auf Deutsch oder Englisch abgebildet. Gleiche Werte lösen kein Ereignis aus.</summary>
    public void ChangeLanguage(string? language)
    {
        var useSystem = string.IsNullOrEmpty(language) || language == "system";
        var resolved = useSystem ? SystemLanguage : ResolveLanguage(language);
        // Returning early keeps repeated or equivalent choices, such as "de-AT" after "de", from
        // raising a redundant change event.
        if (_language == resolved)
            return;
        _language = resolved;
        var args = new PropertyChangedEventArgs(nameof(Language));
        // Each listener is invoked separately so one throwing handler cannot stop the others from
        // redrawing; the failure is only traced.
        foreach (var listener in PropertyChanged?.GetInvocationList() ?? [])
        {
            try { ((PropertyChangedEventHandler)listener)(this, args); }
            catch (Exception ex)
            {
                Trace.TraceError("Language change listener {0} failed: {1}: {2}", listener.Method.DeclaringType?.FullName, ex.GetType().Name, ex.Message);
            }
        }
    }

    internal void LoadPreference(string storageDirectory)
    {
        var path = Path.Combine(storageDirectory, "options.json");
        try
        {
            // Only a string-valued "Language" property is applied; missing, non-string or
            // unparsable settings leave the current language unchanged.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.TryGetProperty("Language", out var element) && element.ValueKind == JsonValueKind.String)
                ChangeLanguage(element.GetString());
        }
        catch (FileNotFoundException)
        { /* Vor dem ersten Schreiben fehlt die Datei; beim Start gibt es nichts zu laden. */ }
        catch (DirectoryNotFoundException)
        { /* Ohne Speicherordner startet das Programm einfach ohne Vorgabe. */ }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Trace.TraceWarning("Could not read the saved UI language: {0}", ex.Message);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
