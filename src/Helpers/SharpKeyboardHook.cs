/*
 * Runs a global keyboard hook, feeds each key press and release into a HotkeyKeyState and raises
 * ComboPressed when a press completes a combo; Start can be called again after a failure.
 */
using System.Diagnostics;
using SharpHook;
using SharpHook.Data;

namespace Calsara.Helpers;

/// <summary>Turns the global hook's key events into combos through HotkeyKeyState.</summary>
public sealed class SharpKeyboardHook : IKeyboardHook, IDisposable
{
    private readonly HotkeyKeyState state = new();
    private SimpleGlobalHook? hook;

    public bool IsAvailable => hook?.IsRunning == true;

    public event EventHandler? AvailabilityChanged;
    public event EventHandler<string>? ComboPressed;

    public bool Start()
    {
        // Already running: no new hook and no AvailabilityChanged.
        if (IsAvailable)
            return true;
        try
        {
            hook = new SimpleGlobalHook();
            hook.KeyPressed += (_, args) =>
            {
                if (state.Press(args.KeyCode, args.RawEventMask) is { } combo)
                    ComboPressed?.Invoke(this, combo);
            };
            hook.KeyReleased += (_, args) => state.Release(args.KeyCode);
            // The task is discarded so Start returns without waiting for the hook loop.
            _ = hook.RunAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            Trace.TraceError("Keyboard hook failed to start: {0}", ex.GetType().Name);
            hook = null;
        }
        // Held-key state is cleared on every start so keys pressed before a restart don't join a
        // new combo.
        state.Clear();
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        return IsAvailable;
    }

    /// <summary>"F12" for F12, "A" for A; modifiers by side, the right one marked with R.</summary>
    public static string GetFriendlyKeyName(KeyCode key) => key switch
    {
        KeyCode.VcLeftShift => "SHIFT",
        KeyCode.VcRightShift => "RSHIFT",
        KeyCode.VcLeftControl => "CTRL",
        KeyCode.VcRightControl => "RCTRL",
        KeyCode.VcLeftAlt => "ALT",
        KeyCode.VcRightAlt => "RALT",
        KeyCode.VcLeftMeta => "CMD",
        KeyCode.VcRightMeta => "RCMD",
        _ => key.ToString()[2..].ToUpperInvariant()
    };

    public void Dispose()
    {
        // With hook null, IsAvailable reads false afterwards.
        hook?.Dispose();
        hook = null;
    }
}
