/*
 * Holds a selectable option whose label is either a fixed string or a localized lookup made on
 * each read. ToString returns the same text, and RefreshLabel makes bound views read Label again,
 * for example after a language switch.
 */
using System.ComponentModel;
using Calsara.Localization;

namespace Calsara.ViewModels
{
    public sealed class SettingsOption : INotifyPropertyChanged
    {
        private readonly string localizationKey;
        private readonly string? fixedLabel;

        public SettingsOption(string localizationKey, string? fixedLabel = null)
        {
            this.localizationKey = localizationKey;
            this.fixedLabel = fixedLabel;
        }

        public string Label => fixedLabel ?? Localizer.Instance[localizationKey];

        public override string ToString()
        {
            return Label;
        }

        internal void RefreshLabel()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
