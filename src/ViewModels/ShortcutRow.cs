/*
 * Holds one global shortcut row and its display state: the name, the key, whether a new key is
 * being captured, and an optional info or error message. Update, SetCapturing and SetMessage
 * change the state, and each of them raises a single all-properties notification.
 */
using System.ComponentModel;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Native.Hotkeys;

namespace Calsara.ViewModels
{
    /// <summary>
    /// One global shortcut, as it reads in the list.
    /// </summary>
    public sealed class ShortcutRow : INotifyPropertyChanged
    {
        public ShortcutRow(string id)
        {
            // Name and Key start empty, so HasKey is false and KeyLabel shows the prompt to set a
            // shortcut until Update supplies a key.
            Id = id;
            Name = "";
            Key = "";
        }

        public string Id { get; }
        public string Name { get; private set; }
        public string Key { get; private set; }
        public bool IsCapturing { get; private set; }
        public string? Message { get; private set; }
        public bool MessageIsError { get; private set; }

        public bool IsStop => Id == HotkeysManager.StopId;
        public bool HasKey => !string.IsNullOrEmpty(Key);
        public bool HasMessage => !string.IsNullOrEmpty(Message);
        public bool ShowError => HasMessage && MessageIsError;
        public bool ShowInfo => HasMessage && !MessageIsError;
        /// <summary>
        /// The remove action is offered only when a key exists and no capture is in progress.
        /// </summary>
        public bool CanRemove => HasKey && !IsCapturing;

        /// <summary>
        /// A Stop shortcut still on the default key, so that the keyboard's own
        /// top-row behaviour is worth a mention.
        /// </summary>
        public bool ShowFnHint =>
            IsStop && Key == "F12" && !IsCapturing && !HasMessage;

        /// <summary>
        /// Capturing takes precedence and shows the press-a-key prompt, then a stored key is
        /// formatted, and otherwise the set-shortcut prompt is shown.
        /// </summary>
        public string KeyLabel =>
            IsCapturing ? Localizer.Instance["SetPressKey"]
            : HasKey
                ? MacKeyboardLayout.FormatHotkey(Key, null)
                : Localizer.Instance["SetShortcutSet"];

        public string FieldName => Localizer.Instance.Format("SetShortcutFor", Name);
        public string RemoveName => Localizer.Instance.Format("SetRemoveShortcut", Name);

        public override string ToString() => Name;

        internal void Update(string name, string key)
        {
            Name = name;
            Key = key;
            Notify();
        }

        internal void SetCapturing(bool capturing)
        {
            IsCapturing = capturing;
            Notify();
        }

        internal void SetMessage(string? message, bool error)
        {
            Message = message;
            MessageIsError = error;
            Notify();
        }

        /// <summary>
        /// An empty name tells bindings that every property changed, so derived flags such as
        /// CanRemove and ShowFnHint refresh along with the field that was set.
        /// </summary>
        internal void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
