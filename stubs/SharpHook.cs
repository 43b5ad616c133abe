// Stand-in for the SharpHook global keyboard hook library, which the package registry does not
// serve. Only what SharpKeyboardHook and HotkeyKeyState call is here. Key events come from key
// presses in the program's own Avalonia windows (a class handler on key down and up), so
// shortcuts can be tried under Xvfb with xdotool. The KeyCode values are this project's own.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SharpHook.Data;

namespace SharpHook.Data
{
    public enum KeyCode : ushort
    {
        VcUndefined = 0,
        VcEscape, VcEnter, VcSpace, VcTab, VcBackspace, VcDelete, VcInsert, VcHome, VcEnd, VcPageUp, VcPageDown,
        VcUp, VcDown, VcLeft, VcRight,
        VcLeftShift, VcRightShift, VcLeftControl, VcRightControl, VcLeftAlt, VcRightAlt, VcLeftMeta, VcRightMeta,
        Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
        VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM, VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
        VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
        VcF13, VcF14, VcF15, VcF16, VcF17, VcF18, VcF19, VcF20, VcF21, VcF22, VcF23, VcF24,
    }

    [Flags]
    public enum EventMask : ushort
    {
        None = 0,
        LeftShift = 1, LeftCtrl = 2, LeftMeta = 4, LeftAlt = 8,
        RightShift = 16, RightCtrl = 32, RightMeta = 64, RightAlt = 128,
    }
}

namespace SharpHook
{
    public sealed class KeyboardHookEventArgs(KeyCode keyCode, EventMask mask) : EventArgs
    {
        public KeyCode KeyCode { get; } = keyCode;
        public EventMask RawEventMask { get; } = mask;
    }

    /// <summary>Raises KeyPressed and KeyReleased for keys pressed in any of the program's windows.</summary>
    public sealed class SimpleGlobalHook : IDisposable
    {
        public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
        public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

        public bool IsRunning { get; private set; }

        public Task RunAsync()
        {
            if (!IsRunning)
            {
                IsRunning = true;
                InputElement.KeyDownEvent.AddClassHandler<Window>((_, args) => Raise(KeyPressed, args), RoutingStrategies.Tunnel, true);
                InputElement.KeyUpEvent.AddClassHandler<Window>((_, args) => Raise(KeyReleased, args), RoutingStrategies.Tunnel, true);
            }
            return Task.CompletedTask;
        }

        private void Raise(EventHandler<KeyboardHookEventArgs>? handler, KeyEventArgs args)
        {
            if (IsRunning && Map(args.Key) is var code && code != KeyCode.VcUndefined)
                handler?.Invoke(this, new KeyboardHookEventArgs(code, Mask(args.KeyModifiers)));
        }

        private static KeyCode Map(Key key) => key switch
        {
            Key.Return => KeyCode.VcEnter,
            Key.Back => KeyCode.VcBackspace,
            Key.Prior => KeyCode.VcPageUp,
            Key.Next => KeyCode.VcPageDown,
            Key.LeftCtrl => KeyCode.VcLeftControl,
            Key.RightCtrl => KeyCode.VcRightControl,
            Key.LWin => KeyCode.VcLeftMeta,
            Key.RWin => KeyCode.VcRightMeta,
            >= Key.D0 and <= Key.D9 => (KeyCode)((int)KeyCode.Vc0 + (key - Key.D0)),
            _ => Enum.TryParse("Vc" + key, out KeyCode code) ? code : KeyCode.VcUndefined
        };

        private static EventMask Mask(KeyModifiers modifiers) =>
            (modifiers.HasFlag(KeyModifiers.Shift) ? EventMask.LeftShift : 0) |
            (modifiers.HasFlag(KeyModifiers.Control) ? EventMask.LeftCtrl : 0) |
            (modifiers.HasFlag(KeyModifiers.Alt) ? EventMask.LeftAlt : 0) |
            (modifiers.HasFlag(KeyModifiers.Meta) ? EventMask.LeftMeta : 0);

        public void Dispose() => IsRunning = false;
    }
}
