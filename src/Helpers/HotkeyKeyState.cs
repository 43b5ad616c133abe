using System.Collections.Generic;
using System.Linq;
using SharpHook.Data;

namespace Calsara.Helpers
{
    /// <summary>
    /// Tracks held hotkey keys and turns a key press into a bindable combo string.
    /// Modifier keys on their own are ignored, what's currently held is tracked,
    /// and a sorted "CTRL|SHIFT|A" style combo is emitted when a real key goes down.
    /// </summary>
    internal sealed class HotkeyKeyState
    {
        private readonly HashSet<KeyCode> _pressed = new();
        private readonly object _gate = new();

        /// <summary>
        /// Records that a key is held. Returns the bindable combo string when a
        /// combo is formed, or the literal token "UNBIND_HOTKEY" when the user
        /// pressed Escape.
        /// </summary>
        internal string? Press(KeyCode key, EventMask mask)
        {
            // Only the held set is shared; everything after the lock uses locals.
            lock (_gate)
            {
                // Add returns false while the key is still held, so auto-repeat yields nothing
                // until Release runs; if a release is lost, that key stays silent until Clear.
                if (!_pressed.Add(key))
                    return null; // already held (auto-repeat)
            }

            // Modifiers and VcUndefined are still added to the held set above, so their repeats are
            // dropped as well.
            if (key is KeyCode.VcUndefined
                or KeyCode.VcLeftShift or KeyCode.VcRightShift
                or KeyCode.VcLeftControl or KeyCode.VcRightControl
                or KeyCode.VcLeftAlt or KeyCode.VcRightAlt
                or KeyCode.VcLeftMeta or KeyCode.VcRightMeta)
            {
                return null;
            }

            if (key == KeyCode.VcEscape)
                return "UNBIND_HOTKEY";

            // Read the modifier state straight off the key event.
            SortedSet<KeyCode> modifiers = new();
            void AddIfHeld(EventMask flag, KeyCode code)
            {
                if ((mask & flag) != 0)
                    modifiers.Add(code);
            }

            // Left and right sides count as separate entries, so holding both Shift keys puts two
            // names in the combo.
            AddIfHeld(EventMask.LeftShift, KeyCode.VcLeftShift);
            AddIfHeld(EventMask.RightShift, KeyCode.VcRightShift);
            AddIfHeld(EventMask.LeftCtrl, KeyCode.VcLeftControl);
            AddIfHeld(EventMask.RightCtrl, KeyCode.VcRightControl);
            AddIfHeld(EventMask.LeftAlt, KeyCode.VcLeftAlt);
            AddIfHeld(EventMask.RightAlt, KeyCode.VcRightAlt);
            AddIfHeld(EventMask.LeftMeta, KeyCode.VcLeftMeta);
            AddIfHeld(EventMask.RightMeta, KeyCode.VcRightMeta);

            // SortedSet orders modifiers by KeyCode value rather than by press order, so the same
            // chord always gives the same text, and the main key always comes last.
            return string.Join("|",
                modifiers.Select(SharpKeyboardHook.GetFriendlyKeyName)
                         .Append(SharpKeyboardHook.GetFriendlyKeyName(key)));
        }

        internal void Release(KeyCode key)
        {
            lock (_gate)
                _pressed.Remove(key);
        }

        internal void Clear()
        {
            lock (_gate)
                _pressed.Clear();
        }
    }
}
