namespace Calsara.Helpers;

/// <summary>The global keyboard listener: whether it runs, and the combo each key press forms.</summary>
public interface IKeyboardHook
{
    bool IsAvailable { get; }
    event EventHandler? AvailabilityChanged;
    event EventHandler<string>? ComboPressed;
    /// <summary>Starts the listener if it is not running; returns whether it runs.</summary>
    bool Start();
}
