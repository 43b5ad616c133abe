using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calsara.Helpers;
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

    public virtual void Dispose() { }
}
