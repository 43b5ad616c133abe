/*
 * Backs the main soundboard window with four groups of state: the tile grid, playback and queue
 * activity, call-audio link status, and layout sizes that follow the window dimensions. Most
 * properties are not stored but read from ConfigManager, SoundEngine or the CallForwarding service
 * on each get. The constructor subscribes to keyboard, localizer, config, engine and forwarding
 * events, and each handler only re-raises PropertyChanged for the properties it affects. A config
 * change rebuilds the grid only when the clip-id signature differs from the one recorded at the
 * last build. Dispose removes every subscription and disposes the tiles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;

namespace Calsara.ViewModels
{
    public sealed class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once from the Splat locator when the view model is constructed; its
        /// AvailabilityChanged handler is attached in the constructor and removed in Dispose.
        /// </summary>
        private readonly IKeyboardHook keyboard =
            Splat.Locator.Current.GetService<IKeyboardHook>();

        public MainWindowViewModel()
        {
            keyboard.AvailabilityChanged += KeyboardAvailabilityChanged;
            Localizer.Instance.PropertyChanged += LanguageChanged;

            // This window remains alive while the configuration window is open.
            // The ConfigManager rebuild must therefore update this grid directly.
            ConfigManager.PropertyChanged += ConfigManager_PropertyChanged;

            // // // // // // // // // // // // // // // // // // // // //
            //
            //          Monitor playback
            //
            // // // // // // // // // // // // // // // // // // // // //

            SoundEngine.CurrentlyPlaying.CollectionChanged += CurrentlyPlaying_CollectionChanged;
            // Preparing shares this handler because ActivitySummary, IsPreparing and HasActivity
            // read both collections.
            SoundEngine.Preparing.CollectionChanged += CurrentlyPlaying_CollectionChanged;
            SoundEngine.PropertyChanged += Playback_PropertyChanged;
            SoundEngine.Queued.CollectionChanged += Queue_CollectionChanged;
            // Queue_CollectionChanged ignores its arguments and rebuilds QueueEntries from
            // SoundEngine.Queued, so this synthetic Reset fills the list with clips that were
            // already queued before this window subscribed.
            Queue_CollectionChanged(null, new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset));

            // Forwarding is looked up only at this point for event wiring, so if the locator has
            // no CallForwarding yet, no state or shake events reach this view model.
            AttachForwarding();

            // // // // // // // // // // // // // // // // // // // // //
            //
            //          Initial creation of GridItems
            //
            // // // // // // // // // // // // // // // // // // // // //
            BuildGrid();
        }

        /// <summary>
        /// Only notifications are raised here; every listed property recomputes its value from the
        /// engine collections when it is read.
        /// </summary>
        private void CurrentlyPlaying_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AnyPlaying));
            OnPropertyChanged(nameof(HasPlaybackDetails));
            OnPropertyChanged(nameof(PlaybackDetailsLabel));
            OnPropertyChanged(nameof(ActivitySummary));
            OnPropertyChanged(nameof(IsPreparing));
            OnPropertyChanged(nameof(HasActivity));
            OnPropertyChanged(nameof(ShowActivitySummary));
        }
        /// <summary>
        /// The two metering names are tested before the generic "Call" prefix; otherwise every
        /// level update would go through RefreshCallProperties and raise all fifteen call
        /// notifications.
        /// </summary>
        private void Playback_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Microphone metering updates many times per second and affects
            // nothing else in this window's presentation.
            if (e.PropertyName == nameof(SoundEngine.CallMicrophoneLevel))
            {
                OnPropertyChanged(nameof(CallLevel));
                return;
            }
            if (e.PropertyName == nameof(SoundEngine.CallAudioClipping))
            {
                OnPropertyChanged(nameof(CallClipping));
                return;
            }
            // Any other property name starting with "Call" refreshes the whole call group, and a
            // null name falls through to the playback group below.
            if (e.PropertyName?.StartsWith("Call", StringComparison.Ordinal) == true)
            {
                RefreshCallProperties();
                return;
            }
            // All remaining names, including null, raise the playback summary and error properties
            // together.
            OnPropertyChanged(nameof(ActivitySummary));
            OnPropertyChanged(nameof(PlaybackDetailsLabel));
            OnPropertyChanged(nameof(PlaybackError));
            OnPropertyChanged(nameof(HasPlaybackError));
            OnPropertyChanged(nameof(CanRepairPlayback));
        }
        private void ConfigManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a Config replacement matters here; every other property name is ignored.
            if (e.PropertyName == nameof(ConfigManager.Config))
            {
                OnPropertyChanged(nameof(StopAudioHotkey));
                OnPropertyChanged(nameof(OutputSummary));
                OnPropertyChanged(nameof(ShowGridTutorial));
                RefreshCallProperties();

                // Skip rebuilding the grid if the relevant part of the config
                // did not change. Async config saves (e.g. on LicenseManager
                // startup) fire this event for unrelated fields, and a rebuild
                // at that moment would destroy any clip currently playing.
                if (GridSignature != _gridSignature)
                {
                    BuildGrid();
                }
                else
                {
                    // When the grid is kept, only the fixed sizes are re-raised, because
                    // AutoScaleTilesToWindow may be what changed.
                    OnPropertyChanged(nameof(FixedGridWidth));
                    OnPropertyChanged(nameof(FixedGridHeight));
                }
            }
        }

        /// <summary>
        /// The signature recorded by the last BuildGrid; it is null until the first build, so the
        /// first comparison always differs.
        /// </summary>
        private string? _gridSignature;

        /// <summary>
        /// Joins each row's clip ids with commas and the rows with bars, for example rows [a,b] and
        /// [c] give "a,b|c"; a null row contributes an empty segment, so [[a], null] gives "a|".
        /// </summary>
        private string GridSignature =>
            string.Join('|', ConfigManager.Config.GridSoundClipIds
                .Select(row => string.Join(',', row ?? [])));

        private readonly ObservableCollection<SoundBoardGridItemViewModel> _gridItems = [];

        private void BuildGrid()
        {
            // The signature is recorded before rebuilding, so the next Config change compares
            // against this layout.
            _gridSignature = GridSignature;
            // The old tiles are disposed before the collection is cleared, so none of them
            // outlives the grid it belonged to.
            DisposeGridItems();
            GridItems.Clear();
            // Rows from GetGridLayout are flattened in order, so GridItems is row-major, which is
            // the order AddClip searches.
            foreach (GridItemRow row in ConfigManager.GetGridLayout())
            {
                foreach (var item in row.List)
                {
                    GridItems.Add(item);
                }
            }

            OnPropertyChanged(nameof(GridItems));
            OnPropertyChanged(nameof(GridRows));
            OnPropertyChanged(nameof(GridColumns));
            OnPropertyChanged(nameof(GridMinimumWidth));
            OnPropertyChanged(nameof(GridMinimumHeight));
            OnPropertyChanged(nameof(FixedGridWidth));
            OnPropertyChanged(nameof(FixedGridHeight));
        }

        /// <summary>
        /// This disposes the tiles without removing them; BuildGrid clears the collection
        /// afterwards, and Dispose leaves it as it is.
        /// </summary>
        private void DisposeGridItems()
        {
            foreach (var item in GridItems)
            {
                item.Dispose();
            }
        }

        public ObservableCollection<SoundBoardGridItemViewModel> GridItems => _gridItems;

        public ObservableCollection<QueuedClipViewModel> QueueEntries { get; } = [];

        internal bool CallAudioChanging => _callChanging;

        /// <summary>
        /// Fetched from the locator on every access, so it is null whenever no CallForwarding
        /// service is registered.
        /// </summary>
        internal CallForwarding? Forwarding =>
            Splat.Locator.Current.GetService<CallForwarding>();

        private bool _callChanging;

        public bool CallConfigured => ConfigManager.Config.IntegratedCallAudio;

        public bool CallTestPending => ConfigManager.Config.CallTestPending;

        public bool ShowCallTestReminder => CallConfigured && CallTestPending;

        public bool CallActive => SoundEngine.CallAudioActive;

        /// <summary>
        /// Recomputed from the config, the engine's call-audio flag and the forwarding service on
        /// every read, so each dependent flag below is too.
        /// </summary>
        public CallLinkState CallState => CallForwarding.StateFor(ConfigManager.Config, SoundEngine.CallAudioActive, Forwarding);

        public bool CallReady => CallState == CallLinkState.Ready;
        public bool CallRecording => CallState == CallLinkState.Recording;
        public bool CallOwnRoute => CallState == CallLinkState.OwnRoute;

        /// <summary>
        /// Both Failed and NotSetUp count as broken.
        /// </summary>
        public bool CallBroken =>
            CallState is CallLinkState.Failed or CallLinkState.NotSetUp;

        public string CallStatus => CallForwarding.StatusFor(CallState, ConfigManager.Config);

        /// <summary>
        /// NotSetUp shows the "CallSetUp" text and every other state shows "CallFix".
        /// </summary>
        public string CallFixLabel => Localizer.Instance[
            CallState == CallLinkState.NotSetUp ? "CallSetUp" : "CallFix"];

        /// <summary>
        /// False only while FixCallAsync is awaiting a reconnect.
        /// </summary>
        public bool CanFixCall => !_callChanging;

        public double CallLevel => SoundEngine.CallMicrophoneLevel;

        public bool CallClipping => SoundEngine.CallAudioClipping;

        /// <summary>
        /// Re-raises the forwarding service's ShakeRequested with this view model as the sender.
        /// </summary>
        public event EventHandler? CallShakeRequested;

        /// <summary>
        /// A broken or still-connecting link re-makes; an unavailable one opens
        /// Preferences on Call first, since reinstalling would only ask again.
        /// </summary>
        public async Task FixCallAsync()
        {
            // A second call made while the first is still awaiting returns at once.
            if (_callChanging)
                return;
            // With no link set up or no forwarding service, the setup window opens and no
            // reconnect is attempted.
            if (CallState == CallLinkState.NotSetUp || Forwarding == null)
            {
                WindowManager.OpenSetupWindow(forCallTest: false);
                return;
            }
            // The flag is set and announced before the await so that CanFixCall reads false during
            // the reconnect; the finally block clears it even if ReconnectAsync throws, in which
            // case the exception propagates and no setup window opens.
            _callChanging = true;
            RefreshCallProperties();
            var result = CallReconnect.NotTried;
            try
            {
                result = await Forwarding.ReconnectAsync();
            }
            finally
            {
                _callChanging = false;
                RefreshCallProperties();
            }
            // "Fix" must never do nothing: when the helper is not answering or
            // no output is set, Setup explains it and offers its own Fix.
            if (result == CallReconnect.Failed)
                WindowManager.OpenSetupWindow(forCallTest: false);
        }

        /// <summary>
        /// Opens Preferences for the test.
        /// </summary>
        public void OpenCallTest() => WindowManager.OpenSetupWindow(forCallTest: true);

        private void AttachForwarding()
        {
            if (Forwarding is { } forwarding)
            {
                forwarding.StateChanged += ForwardingStateChanged;
                forwarding.ShakeRequested += ForwardingShakeRequested;
            }
        }

        /// <summary>
        /// Looks the service up again and removes the same two handlers that AttachForwarding
        /// added.
        /// </summary>
        private void DetachForwarding()
        {
            if (Forwarding is { } forwarding)
            {
                forwarding.StateChanged -= ForwardingStateChanged;
                forwarding.ShakeRequested -= ForwardingShakeRequested;
            }
        }

        private void ForwardingStateChanged(object? sender, EventArgs e) =>
            RefreshCallProperties();

        private void ForwardingShakeRequested(object? sender, EventArgs e) =>
            CallShakeRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// ShowGridTutorial is included because it reads the config, and CanFixCall because
        /// FixCallAsync toggles _callChanging around this call.
        /// </summary>
        private void RefreshCallProperties()
        {
            foreach (var name in new[]
            {
                nameof(CallConfigured), nameof(CallTestPending),
                nameof(ShowCallTestReminder), nameof(CallActive),
                nameof(CallState), nameof(CallReady), nameof(CallRecording),
                nameof(CallOwnRoute), nameof(CallBroken), nameof(CallStatus),
                nameof(CallFixLabel), nameof(CanFixCall), nameof(CallLevel),
                nameof(CallClipping), nameof(ShowGridTutorial),
            })
                OnPropertyChanged(name);
        }

        // Updated when the window is resized.
        private bool _isWideLayout;
        private bool _isCompactHeight;
        /// <summary>
        /// Set only by UpdateGridViewport; both start at zero, so the fixed grid sizes equal the
        /// minimums until the first call.
        /// </summary>
        private double _viewportWidth;
        private double _viewportHeight;

        public bool HotkeysUnavailable => !keyboard.IsAvailable;

        public void OpenHotkeys() => WindowManager.OpenHotkeysWindow();

        private void KeyboardAvailabilityChanged(object? sender, EventArgs e) =>
            OnPropertyChanged(nameof(HotkeysUnavailable));

        /// <summary>
        /// An empty property name tells bindings that every property changed, so all localized
        /// strings are read again.
        /// </summary>
        private void LanguageChanged(object? sender, PropertyChangedEventArgs e) =>
            OnPropertyChanged(string.Empty);

        public bool IsWideLayout => _isWideLayout;

        /// <summary>
        /// The sidebar is 184 wide in the wide layout and 64 otherwise.
        /// </summary>
        public double SidebarWidth => IsWideLayout ? 184 : 64;

        public double PlaybackDetailsMaxHeight => _isCompactHeight ? 48 : 180;

        /// <summary>
        /// The tile guidance is hidden in the same compact state as virtual-call
        /// setup controls. Its persistent preference is not modified.
        /// </summary>
        public bool ShowGridTutorial => !ConfigManager.Config.HideTutorial && !_isCompactHeight;

        /// <summary>
        /// The config is edited on a copy and saved whole. ShowGridTutorial is not raised here; it
        /// updates through ConfigManager_PropertyChanged when the Config change is reported. On
        /// failure only the exception type name is traced.
        /// </summary>
        public void DismissTips()
        {
            try
            {
                var current = ConfigManager.Config.CopyForEditing();
                current.HideTutorial = true;
                ConfigManager.SaveAndOverwriteConfig(current);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Tips save failed: {0}", ex.GetType().Name);
                WindowManager.ShowErrorString(Localizer.Instance["SaveActionFailed"]);
            }
        }

        /// <summary>
        /// The thresholds are a width of 1100 or more, which is inclusive, so 1100 is wide and 1099
        /// narrow, and a height below 600, so 599 is compact and 600 is not. Notifications are
        /// raised only when a state actually flips.
        /// </summary>
        public void UpdatePresentation(double width, double height)
        {
            bool wideLayout = width >= 1100;
            if (_isWideLayout != wideLayout)
            {
                _isWideLayout = wideLayout;
                OnPropertyChanged(nameof(IsWideLayout));
                OnPropertyChanged(nameof(SidebarWidth));
            }

            bool compactHeight = height < 600;
            if (_isCompactHeight != compactHeight)
            {
                _isCompactHeight = compactHeight;
                OnPropertyChanged(nameof(PlaybackDetailsMaxHeight));
                OnPropertyChanged(nameof(ShowGridTutorial));
            }
        }

        /// <summary>
        /// Falls back to the localized section title when there is no license manager, no session
        /// or no email.
        /// </summary>
        public string AccountLabel =>
            Splat.Locator.Current
                .GetService<Helpers.Accounts.LicenseManager>()?.Session?.Email
            ?? Localizer.Instance["AccountSection"];

        /// <summary>
        /// The session arrives with the account's first refresh, which can
        /// complete a moment after the window opens. Without this the label
        /// keeps its fallback until the window is reopened.
        /// </summary>
        public void RefreshAccountLabel() => OnPropertyChanged(nameof(AccountLabel));

        public void OpenAccount() => WindowManager.OpenAccountSettingsWindow();

        public void OpenHelp() => WindowManager.OpenSetupWindow(forCallTest: false);

        /// <summary>
        /// With a hotkey set, the text is the localized stop label, a colon and the formatted key;
        /// with a null or empty hotkey, only the label is shown.
        /// </summary>
        public string StopAudioHotkey
        {
            get
            {
                if (!string.IsNullOrEmpty(ConfigManager.Config.GlobalKillAudioHotkey))
                {
                    return Localizer.Instance["StopAllAudio"] + ": " +
                        MacKeyboardLayout.FormatHotkey(
                            ConfigManager.Config.GlobalKillAudioHotkey, null);
                }

                return Localizer.Instance["StopAllAudio"];
            }
        }

        /// <summary>
        /// Both dimensions default to 5 when the config leaves them null.
        /// </summary>
        public int GridRows => ConfigManager.Config.GridRows ?? 5;
        public int GridColumns => ConfigManager.Config.GridColumns ?? 5;

        // The configured grid is the usable minimum. Tiles never shrink below
        // these sizes, so additional space appears only after them.
        private const double GridTileMinimumWidth = 156;
        private const double GridTileMinimumHeight = 108;

        /// <summary>
        /// With the default 5 by 5 grid this gives a minimum of 5 × 156 = 780 wide and 5 × 108 =
        /// 540 high.
        /// </summary>
        public double GridMinimumWidth => GridColumns * GridTileMinimumWidth;

        public double GridMinimumHeight => GridRows * GridTileMinimumHeight;

        /// <summary>
        /// With auto-scale on, a viewport of 1000 and a minimum of 780 give 1000, while a viewport
        /// of 600 gives 780; with auto-scale off, the result is always the minimum.
        /// </summary>
        public double FixedGridWidth =>
            ConfigManager.Config.AutoScaleTilesToWindow
                ? Math.Max(_viewportWidth, GridMinimumWidth)
                : GridMinimumWidth;

        public double FixedGridHeight =>
            ConfigManager.Config.AutoScaleTilesToWindow
                ? Math.Max(_viewportHeight, GridMinimumHeight)
                : GridMinimumHeight;

        /// <summary>
        /// The exact-equality check skips notifications when a resize reports the same size again.
        /// </summary>
        public void UpdateGridViewport(double width, double height)
        {
            if (_viewportWidth == width && _viewportHeight == height)
                return;
            _viewportWidth = width;
            _viewportHeight = height;
            OnPropertyChanged(nameof(FixedGridWidth));
            OnPropertyChanged(nameof(FixedGridHeight));
        }

        public string OutputSummary => Localizer.Instance.Format("OutputSummary", ConfigManager.Config.OutputDeviceName);

        /// <summary>
        /// Preparing takes precedence over playing, and a playing count of exactly one uses the
        /// singular text rather than the count format.
        /// </summary>
        public string ActivitySummary
        {
            get
            {
                if (SoundEngine.Preparing.Count > 0)
                    return Localizer.Instance.Format("PreparingCount", SoundEngine.Preparing.Count);
                if (!AnyPlaying)
                    return Localizer.Instance["Ready"];
                return SoundEngine.CurrentlyPlaying.Count == 1
                    ? Localizer.Instance["SingleClipPlaying"]
                    : Localizer.Instance.Format("PlayingCount", SoundEngine.CurrentlyPlaying.Count);
            }
        }

        public bool HasQueue => SoundEngine.Queued.Count > 0;
        public bool HasPlaybackDetails => AnyPlaying || HasQueue;
        public string PlaybackDetailsLabel => Localizer.Instance.Format(
            "PlaybackDetailsCount", SoundEngine.CurrentlyPlaying.Count, SoundEngine.Queued.Count);

        /// <summary>
        /// The whole list is rebuilt on every change, with 1-based positions, and each entry
        /// receives the engine so that it can remove its own clip.
        /// </summary>
        private void Queue_CollectionChanged(object? sender,
            NotifyCollectionChangedEventArgs e)
        {
            QueueEntries.Clear();
            for (int i = 0; i < SoundEngine.Queued.Count; i++)
                QueueEntries.Add(new QueuedClipViewModel(
                    SoundEngine.Queued[i], i + 1, SoundEngine));
            OnPropertyChanged(nameof(HasQueue));
            OnPropertyChanged(nameof(HasPlaybackDetails));
            OnPropertyChanged(nameof(PlaybackDetailsLabel));
            OnPropertyChanged(nameof(ShowActivitySummary));
        }
        public bool IsPreparing => SoundEngine.Preparing.Count > 0;
        public bool HasActivity => AnyPlaying || IsPreparing;
        /// <summary>
        /// True only while something is preparing with nothing playing and nothing queued, because
        /// playing or queued clips switch to the details panel instead.
        /// </summary>
        public bool ShowActivitySummary => HasActivity && !HasPlaybackDetails;

        public string PlaybackError => SoundEngine.LastFailure?.Message ?? "";
        public bool HasPlaybackError => SoundEngine.LastFailure is not null;
        /// <summary>
        /// Repair is possible only when the last failure names a source with a non-empty id.
        /// </summary>
        public bool CanRepairPlayback => !string.IsNullOrEmpty(SoundEngine.LastFailure?.Source.Id);

        public void RepairPlayback()
        {
            if (CanRepairPlayback)
            {
                // The null-forgiving access relies on CanRepairPlayback having just confirmed that
                // LastFailure and its source id exist.
                WindowManager.OpenEditSoundClipWindow(SoundEngine.LastFailure!.Source.Id);
            }
        }

        public void DismissPlaybackError() => SoundEngine.DismissFailure();

        public void AddClip()
        {
            // Picks the first tile without a clip in row-major grid order; the error is shown only
            // when every tile already holds a clip.
            var firstMissing = GridItems.FirstOrDefault(item => !item.SoundClipExists);
            if (firstMissing != null)
            {
                firstMissing.CreateClipInPlace();
            }
            else
            {
                WindowManager.ShowErrorString(Localizer.Instance["GridFull"]);
            }
        }

        public bool AnyPlaying => SoundEngine.CurrentlyPlaying.Count > 0;

        public void StopAudio()
        {
            SoundEngine.Reset();
        }

        public void OpenLibrary() => WindowManager.OpenClipLibraryWindow(null);

        public void OpenSettings() => WindowManager.OpenSettingsWindow();

        /// <summary>
        /// Returns a completed task when the current application is not App.
        /// </summary>
        public Task SignOut() =>
            (Avalonia.Application.Current as App)?.SignOutAsync() ?? Task.CompletedTask;

        /// <summary>
        /// Mirrors the constructor's subscriptions one for one and then disposes the tiles;
        /// GridItems itself is not cleared.
        /// </summary>
        public override void Dispose()
        {
            keyboard.AvailabilityChanged -= KeyboardAvailabilityChanged;
            Localizer.Instance.PropertyChanged -= LanguageChanged;
            DetachForwarding();
            ConfigManager.PropertyChanged -= ConfigManager_PropertyChanged;
            SoundEngine.CurrentlyPlaying.CollectionChanged -= CurrentlyPlaying_CollectionChanged;
            SoundEngine.Preparing.CollectionChanged -= CurrentlyPlaying_CollectionChanged;
            SoundEngine.PropertyChanged -= Playback_PropertyChanged;
            SoundEngine.Queued.CollectionChanged -= Queue_CollectionChanged;
            DisposeGridItems();
            base.Dispose();
        }
    }

    /// <summary>
    /// Represents a queue entry as it was at the last queue change; entries are replaced on every
    /// change rather than updated.
    /// </summary>
    public sealed class QueuedClipViewModel
    {
        private readonly SoundClip clip;
        private readonly int position;
        private readonly ISoundEngine engine;
        public QueuedClipViewModel(SoundClip clip, int position, ISoundEngine engine)
        {
            this.clip = clip;
            this.position = position;
            this.engine = engine;
        }
        /// <summary>
        /// Padded to two digits, so 3 gives "03", 12 gives "12" and 100 gives "100".
        /// </summary>
        public string Position => position.ToString("00");
        public string Name => clip.Name;
        public string RemoveLabel => Localizer.Instance.Format("RemoveQueuedClip", clip.Name);
        /// <summary>
        /// The displayed list changes only when the engine's Queued collection raises a change,
        /// which makes Queue_CollectionChanged rebuild the entries.
        /// </summary>
        public void Remove() => engine.RemoveFromQueue(clip);
    }
}
