using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;
using Calsara.Native.Hotkeys;

namespace Calsara.ViewModels;

/// <summary>Base of the view models: change notification and the services from Splat.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
{
    protected static ConfigManager ConfigManager => Locator.Current.GetService<ConfigManager>()!;
    protected static ISoundEngine SoundEngine => Locator.Current.GetService<ISoundEngine>()!;
    protected static SoundClipManager SoundClipManager => Locator.Current.GetService<SoundClipManager>()!;
    protected static WindowManager WindowManager => Locator.Current.GetService<WindowManager>()!;
    protected static HotkeysManager HotkeysManager => Locator.Current.GetService<HotkeysManager>()!;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Edits a copy of the config and saves it whole; false when the save failed.</summary>
    protected static bool TryEditConfig(Action<Config> edit)
    {
        try
        {
            var config = ConfigManager.Config.CopyForEditing();
            edit(config);
            ConfigManager.SaveAndOverwriteConfig(config);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("Settings save failed: {0}", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Until Dispose, a language change tells the bindings that every property may have changed,
    /// since the texts are read fresh from the Localizer.
    /// </summary>
    protected void FollowLanguage() => Localizer.Instance.PropertyChanged += RefreshForLanguage;

    private void RefreshForLanguage(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(string.Empty);

    public virtual void Dispose() => Localizer.Instance.PropertyChanged -= RefreshForLanguage;
}
