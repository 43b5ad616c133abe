using System.Text.Json;

namespace Calsara.Helpers.Accounts;

/// <summary>An answer of the profile: a catalogue id, "none", or "other" with the user's words.</summary>
public sealed record ProfileAnswer(string Id, string? OtherText);

public sealed class ProfileCatalogEntry
{
    public string Id { get; init; } = "";
    public Dictionary<string, string> Names { get; init; } = [];

    public string DisplayName(string language) => Names.GetValueOrDefault(language) ?? Names.GetValueOrDefault("en") ?? Id;
}

/// <summary>
/// The calling programs or the CRMs offered in the profile, from the profiles.json that ships with
/// the program.
/// </summary>
public sealed class ProfileCatalog(IReadOnlyList<ProfileCatalogEntry> providers, bool offersNone)
{
    public const int MaximumOtherLength = 120;

    public static ProfileCatalog Calling { get; } = new(Load("Calling"), false);
    public static ProfileCatalog Crm { get; } = new(Load("Crm"), true);

    public IReadOnlyList<ProfileCatalogEntry> Providers { get; } = providers;

    private static List<ProfileCatalogEntry> Load(string list)
    {
        using var stream = typeof(ProfileCatalog).Assembly.GetManifestResourceStream("profiles.json")!;
        var lists = JsonSerializer.Deserialize<Dictionary<string, List<ProfileCatalogEntry>>>(stream)!;
        return lists[list];
    }

    /// <summary>Entries whose name, in any language, contains the text; all for blank text.</summary>
    public IEnumerable<ProfileCatalogEntry> SearchProviders(string text) =>
        Providers.Where(entry => string.IsNullOrWhiteSpace(text)
            || entry.Names.Values.Any(name => name.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase)));

    public bool Contains(string id) => id == "other" || (id == "none" && offersNone) || Providers.Any(entry => entry.Id == id);

    public bool TryNormalize(ProfileAnswer? answer, out ProfileAnswer? normalized)
    {
        normalized = null;
        if (answer is null || !Contains(answer.Id))
            return false;
        if (answer.Id != "other")
        {
            normalized = answer with { OtherText = null };
            return true;
        }
        string text = answer.OtherText?.Trim() ?? "";
        if (text.Length is 0 or > MaximumOtherLength)
            return false;
        normalized = answer with { OtherText = text };
        return true;
    }
}
