/*
 * Provides a markup value that looks up a catalog key and refreshes whenever Localizer's Language
 * changes.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Calsara.Localization;

/// <summary>{l:Localize Key}: the catalog text, following a language change live.</summary>
public sealed class LocalizeExtension(string key) : MarkupExtension
{
    /// <summary>
    /// The language value itself is ignored; each change only re-runs the key lookup.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(Localizer.Language))
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<string, string>(_ => Localizer.Instance[key])
        };
}
