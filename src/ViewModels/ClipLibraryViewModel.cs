/*
 * This view model backs a clip library with four views chosen by Filter: all clips, unassigned
 * clips, trashed clips, and audio files that no clip references. RefreshAsync rebuilds Entries
 * from SoundClipManager and the grid in ConfigManager. It runs again whenever the search, filter
 * or language changes, or either manager reports a change, and a version counter discards results
 * from superseded runs. Actions on the selected entry are gated by the Can* properties and report
 * their outcome through a localized message key. Dispose cancels pending background work and
 * unsubscribes from the shared managers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;

namespace Calsara.ViewModels;

public sealed class ClipLibraryViewModel : ViewModelBase
{
   private readonly CancellationTokenSource _lifetime = new();
   /// <summary>
   /// Grid cell the library was opened for; when null, Assign uses the first cell whose id no
   /// longer resolves to a clip.
   /// </summary>
   private readonly (int Row, int Column)? _destination;
   /// <summary>
   /// Id that sat in the destination cell when the library opened, so Assign may replace that
   /// occupant without reporting the cell as occupied.
   /// </summary>
   private readonly string? _expectedId;
   private string _search = "";
   /// <summary>
   /// Incremented by each refresh; only the newest run may apply its rows or clear the loading
   /// flag.
   /// </summary>
   private int _refreshVersion;
   private bool _disposed;
   /// <summary>
   /// _loading covers refreshes, _operation covers recover and cleanup; both feed IsBusy.
   /// </summary>
   private bool _loading, _operation;
   private int _filter;
   private string? _messageKey;
   private LibraryEntry? _selected;
   /// <summary>
   /// Set by Trash and cleared by a successful undo; CanUndoTrash also requires the clip to still
   /// be in the trash.
   /// </summary>
   private string? _lastTrashedId;

   public bool IsBusy => _loading || _operation;
   /// <summary>
   /// Null becomes empty, and each real change starts a refresh that is not awaited.
   /// </summary>
   public string Search { get => _search; set {
      value ??= "";
      if (_search == value) return;
      _search = value;
      OnPropertyChanged(nameof(Search));
      _ = RefreshAsync();
   } }
   public bool HasSearch => !string.IsNullOrWhiteSpace(Search);
   public void ClearSearch() => Search = "";
   public bool CanUndoTrash => _lastTrashedId is not null && SoundClipManager.TrashedClips.Any(clip => clip.Id == _lastTrashedId);
   public string EntryCount => Entries.Count == 1 ? Localizer.Instance["LibrarySingleEntry"] : Localizer.Instance.Format("LibraryEntryCount", Entries.Count);
   /// <summary>
   /// An active search takes priority over the filter when choosing the empty-state text.
   /// </summary>
   public string EmptyHint => Localizer.Instance[HasSearch ? "LibraryNoSearchResults" : Filter switch {
      1 => "LibraryUnassignedEmpty", 2 => "LibraryTrashEmpty", 3 => "LibraryRecoveryEmpty", _ => "LibraryEmpty" }];
   public event EventHandler? ActionCompleted;

   public void StopAudio() => SoundEngine.Reset();
   public void UndoTrash()
   {
      if (!CanUndoTrash || _lastTrashedId is not { } id) return;
      // The same hotkey check as Restore: the hotkey may have gone to another clip since the trash.
      string? error = HotkeysManager.AssignmentError(id, SoundClipManager.GetClip(id, false)?.Hotkey);
      // Passing an empty property name signals that every property changed, so all bindings
      // re-read, including Message.
      if (error is not null) { _messageKey = error; OnPropertyChanged(string.Empty); return; }
      Run(() => { SoundClipManager.RestoreSoundClip(id); _lastTrashedId = null; _messageKey = "LibraryRestored"; });
   }

   public ClipLibraryViewModel((int Row, int Column)? destination = null)
   {
      _destination = destination;
      // The expected occupant is captured only for a destination inside the current grid.
      if (destination is { } target && InGrid(target.Row, target.Column))
         _expectedId = ConfigManager.Config.GridSoundClipIds[target.Row][target.Column];
      // These handlers are on shared managers and must be removed in Dispose, or the view model
      // would keep refreshing after it is closed.
      SoundClipManager.PropertyChanged += DataChanged;
      ConfigManager.PropertyChanged += DataChanged;
      Localizer.Instance.PropertyChanged += LanguageChanged;
   }

   public ObservableCollection<LibraryEntry> Entries { get; } = [];
   public ClipLibraryFilter[] Filters { get; } =
   [
      new ClipLibraryFilter("LibraryAll"), new ClipLibraryFilter("LibraryUnassigned"),
      new ClipLibraryFilter("LibraryTrash"), new ClipLibraryFilter("LibraryRecovery")
   ];
   public int Filter
   {
      get => _filter;
      // Values outside 0 to 3 are ignored without notice.
      set { if (_filter == value || value < 0 || value > 3) return; _filter = value; OnPropertyChanged(nameof(Filter)); _ = RefreshAsync(); }
   }
   public LibraryEntry? Selected
   {
      get => _selected;
      // Notifies every property because most Can*, Show* and path properties derive from the
      // selection.
      set { _selected = value; OnPropertyChanged(string.Empty); }
   }
   public bool HasSelection => Selected is not null;
   public bool NeedsSelection => !HasSelection;
   public bool ShowClipConsequences => HasSelection && IsClipView && CanAssign;
   public bool ShowRetentionHint => !ShowClipConsequences;
   public bool ShowRestoreConsequence => HasSelection && IsTrashView;
   public bool IsClipView => Filter is 0 or 1;
   public bool IsTrashView => Filter == 2;
   public bool IsRecoveryView => Filter == 3;
   public bool ShowUndo => CanUndoTrash && !IsRecoveryView;
   public bool HasFeedback => !string.IsNullOrEmpty(Message) || ShowUndo;
   public string SelectedPath => Selected?.Path ?? "";
   public bool IsLoading => _loading;
   /// <summary>
   /// Recovery rows have no clip, and trashed clips cannot be assigned, edited or trashed again.
   /// </summary>
   public bool CanAssign => !IsBusy && Selected?.Clip is { IsInTrash: false };
   public bool CanEdit => CanAssign;
   public bool CanTrash => CanAssign;
   public bool CanRestore => !IsBusy && Selected?.Clip is { IsInTrash: true };
   public bool CanRecover => !IsBusy && Selected is { Clip: null };
   public bool CanCleanup => !IsBusy && !HasSearch && Filter == 3 && Entries.Count > 0;
   public bool IsEmpty => !_loading && Entries.Count == 0;
   public string? Message => _messageKey is { } key ? Localizer.Instance[key] : null;
   /// <summary>
   /// Converts the zero-based cell to one-based numbers, so row 0, column 2 is shown as 1 and 3.
   /// </summary>
   public string PlacementHint => _destination is { } target
      ? Localizer.Instance.Format("LibraryDestination", target.Row + 1, target.Column + 1)
      : Localizer.Instance["LibraryHint"];

   public async Task RefreshAsync()
   {
      if (_disposed)
         return;
      // Captures this run's version; any later call invalidates it.
      int version = ++_refreshVersion;
      // Remembered so the same clip id or file path can be reselected after the list is rebuilt.
      string? key = Selected?.Key;
      _messageKey = null; _loading = true; OnPropertyChanged(string.Empty);
      try
      {
         int filter = Filter;
         string query = Search.Trim();
         // The recovery view scans storage on the thread pool; the other views read the managers
         // directly. Assignments counts grid cells holding the clip id, so a clip placed in two
         // cells gets 2, and the unassigned view keeps only rows with 0. Rows are sorted by name,
         // ignoring case in the current culture.
         var rows = filter == 3
             ? (await Task.Run(SoundClipManager.FindUnreferencedAudio, _lifetime.Token))
                .Select(path => new LibraryEntry(null, path, 0)).ToArray()
             : (filter == 2 ? SoundClipManager.TrashedClips : SoundClipManager.SoundClips.Values)
                .Select(clip => new LibraryEntry(clip, clip.AudioFilePath,
                    ConfigManager.Config.GridSoundClipIds.Sum(row => row.Count(id => id == clip.Id))))
                .Where(entry => filter != 1 || entry.Assignments == 0)
                .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
         // After the await, a newer refresh or disposal makes these rows stale, so they are
         // dropped.
         if (_disposed || version != _refreshVersion)
            return;
         Entries.Clear();
         foreach (var entry in rows)
         {
            // The search is a trimmed, case-insensitive substring match on Name and applies after
            // the assignment counts are computed.
            if (query.Length == 0 || entry.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
               Entries.Add(entry);
         }
         // Set through the field to avoid a second notification; it becomes null if the previous
         // entry is no longer listed.
         _selected = Entries.FirstOrDefault(entry => entry.Key == key);
      }
      catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         // Failures from superseded runs are ignored so they cannot overwrite newer results.
         if (_disposed || version != _refreshVersion) return;
         Trace.TraceError("Clip library could not be read: {0}", ex);
         Entries.Clear(); _selected = null; _messageKey = "LibraryReadFailed";
      }
      finally
      {
         // Only the current run clears the loading flag, so an older run that finishes late cannot
         // end loading while a newer one is in progress.
         if (version == _refreshVersion && !_disposed)
         {
            _loading = false; OnPropertyChanged(string.Empty);
         }
      }
   }

   public void Assign()
   {
      if (!CanAssign || Selected?.Clip is not { } clip) return;
      Run(() =>
      {
         // Checks again that the clip is still available when the action runs, since the selection
         // may be stale.
         if (SoundClipManager.GetClip(clip.Id, true) is null)
            throw new InvalidOperationException("Clip no longer available.");
         // Edits a copy of the configuration and saves it as a whole.
         var config = ConfigManager.Config.CopyForEditing();
         (int Row, int Column)? target = _destination;
         if (target is { } selectedTarget)
         {
            if (!InGrid(selectedTarget.Row, selectedTarget.Column))
            {
               _messageKey = "GridCellUnavailable";
               return;
            }
            string occupant = config.GridSoundClipIds[selectedTarget.Row][selectedTarget.Column];
            // The cell may be taken if it still holds the id seen at opening, already holds this
            // clip, or holds an id that no longer resolves to a clip; any other live clip blocks
            // the assignment.
            if (occupant != _expectedId && occupant != clip.Id && SoundClipManager.GetClip(occupant, true) is not null)
            {
               _messageKey = "GridCellOccupied";
               return;
            }
         }
         else for (int row = 0; row < config.GridSoundClipIds.Length && target is null; row++)
               for (int col = 0; col < config.GridSoundClipIds[row].Length; col++)
                  if (SoundClipManager.GetClip(config.GridSoundClipIds[row][col], true) is null)
                  { target = (row, col); break; }
         // With no destination, target stays null only when every cell holds a live clip.
         if (target is not { } assignedTarget)
         {
            _messageKey = "LibraryGridFull";
            return;
         }
         config.GridSoundClipIds[assignedTarget.Row][assignedTarget.Column] = clip.Id;
         ConfigManager.SaveAndOverwriteConfig(config);
         _messageKey = "LibraryAssigned";
      });
   }
   public void Edit() { if (CanEdit && Selected?.Clip is { } clip) WindowManager.OpenEditSoundClipWindow(clip.Id); }
   public void Trash()
   {
      if (!CanTrash || Selected?.Clip is not { } clip) return;
      // Recording the id enables the undo option until it is restored or leaves the trash.
      Run(() => { SoundClipManager.RemoveSoundClip(clip.Id); _lastTrashedId = clip.Id; _messageKey = "LibraryTrashed"; });
   }
   public void Restore()
   {
      if (!CanRestore || Selected?.Clip is not { } clip) return;
      // Refuses to restore if the clip's hotkey is now assigned elsewhere and shows that error
      // instead.
      string? error = HotkeysManager.AssignmentError(clip.Id, clip.Hotkey);
      if (error is not null) { _messageKey = error; OnPropertyChanged(string.Empty); return; }
      Run(() => { SoundClipManager.RestoreSoundClip(clip.Id); _messageKey = "LibraryRestored"; });
   }
   public async Task RecoverAsync()
   {
      if (!CanRecover || Selected is not { } entry) return;
      _operation = true; _messageKey = null; OnPropertyChanged(string.Empty);
      try
      {
         // The listing may be out of date, so the file must still be unreferenced before it is
         // imported.
         if (!SoundClipManager.FindUnreferencedAudio().Contains(entry.Path, StringComparer.Ordinal))
            throw new InvalidOperationException("This file is already referenced or unavailable.");
         // The import result is disposed at the end of the try block, after the clip has been
         // saved.
         using var imported = await SoundClipManager.Assets.ImportPlayableReservedAsync(entry.Path, _lifetime.Token);
         if (_disposed)
            return;
         // Checks the imported file exists and that no live or trashed clip already points to it.
         if (!File.Exists(imported.Path)
             || SoundClipManager.SoundClips.Values.Concat(SoundClipManager.TrashedClips)
                .Any(item => string.Equals(item.AudioFilePath, imported.Path, StringComparison.Ordinal)))
            throw new InvalidOperationException("This file is already referenced or unavailable.");
         var clip = new SoundClip { Name = entry.Name, AudioFilePath = imported.Path };
         SoundClipManager.SaveClip(clip);
         // Switches to the all-clips view through the field to avoid a second refresh, then
         // refreshes once so the new clip can be selected.
         _filter = 0; await RefreshAsync();
         Selected = Entries.FirstOrDefault(item => item.Clip?.Id == clip.Id);
         // Set after the refresh because RefreshAsync clears the message.
         _messageKey = "LibraryRecovered";
         ActionCompleted?.Invoke(this, EventArgs.Empty);
      }
      catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
      catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
      {
         Trace.TraceError("Audio recovery failed: {0}", ex.GetType().Name);
         _messageKey = "LibraryRecoveryFailed";
      }
      finally { _operation = false; if (!_disposed) OnPropertyChanged(string.Empty); }
   }
   /// <summary>
   /// The callback receives the candidates and returns false to cancel the deletion.
   /// </summary>
   public async Task CleanupAsync(Func<IReadOnlyList<AudioCleanupCandidate>, Task<bool>> confirm)
   {
      if (!CanCleanup)
         return;
      _operation = true; _messageKey = null; OnPropertyChanged(string.Empty);
      try
      {
         var candidates = await Task.Run(SoundClipManager.GetAudioCleanupCandidates, _lifetime.Token);
         // Without candidates the method returns silently, leaving no message.
         if (_disposed || candidates.Count == 0)
            return;
         if (!await confirm(candidates) || _disposed)
            return;
         SoundClipManager.DeleteUnreferencedAudio(candidates);
         // The message follows the refresh for the same reason as in recovery.
         await RefreshAsync(); _messageKey = "LibraryCleanupComplete";
         ActionCompleted?.Invoke(this, EventArgs.Empty);
      }
      catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         Trace.TraceError("Audio cleanup failed: {0}", ex.GetType().Name);
         _messageKey = "LibraryCleanupFailed";
      }
      finally { _operation = false; if (!_disposed) OnPropertyChanged(string.Empty); }
   }
   /// <summary>
   /// Checks the row first, then the column against that row's own length, since rows may differ in
   /// length.
   /// </summary>
   private bool InGrid(int row, int col) => row is >= 0 && col >= 0
      && row < ConfigManager.Config.GridSoundClipIds.Length && col < ConfigManager.Config.GridSoundClipIds[row].Length;

   /// <summary>
   /// Runs a synchronous action and turns the three expected exception types into SaveActionFailed.
   /// ActionCompleted is raised in every other case, including when the action only set a warning
   /// such as GridCellOccupied.
   /// </summary>
   private void Run(Action action)
   {
      _messageKey = null;
      try { action(); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      {
         Trace.TraceError("Clip library action failed: {0}", ex);
         _messageKey = "SaveActionFailed";
      }
      OnPropertyChanged(string.Empty);
      if (_messageKey != "SaveActionFailed")
         ActionCompleted?.Invoke(this, EventArgs.Empty);
   }
   /// <summary>
   /// Filter titles and entry labels are resolved at read time, so both are refreshed after a
   /// language change.
   /// </summary>
   private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
   {
      foreach (var filter in Filters) filter.Refresh();
      _ = RefreshAsync();
   }

   private void DataChanged(object? sender, PropertyChangedEventArgs e)
      => _ = RefreshAsync();

   /// <summary>
   /// Repeated calls do nothing; cancelling the token ends pending scans, and their cancellation is
   /// swallowed.
   /// </summary>
   public override void Dispose()
   {
      if (_disposed) return;
      _disposed = true;
      _lifetime.Cancel();
      SoundClipManager.PropertyChanged -= DataChanged;
      ConfigManager.PropertyChanged -= DataChanged;
      Localizer.Instance.PropertyChanged -= LanguageChanged;
      base.Dispose();
   }
}

/// <summary>
/// One library row; Clip is null for an audio file that no clip references, and Assignments is 0 in
/// that case.
/// </summary>
public sealed record LibraryEntry(SoundClip? Clip, string Path, int Assignments)
{
   public string Key => Clip?.Id ?? Path;
   public string Name => Clip?.Name ?? System.IO.Path.GetFileName(Path);
   public string FileName => System.IO.Path.GetFileName(Path);
   public string SizeLabel
   {
      get
      {
         try
         {
            // Size in kilobytes with one decimal, so 1536 bytes is shown as 1.5 KB; a missing file
            // shows the missing-tile text.
            return File.Exists(Path) ? $"{new FileInfo(Path).Length / 1024.0:N1} KB" : Localizer.Instance["TileMissing"];
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            Trace.TraceWarning("Library metadata unavailable: {0}", ex.Message);
            return Localizer.Instance["LibrarySizeUnavailable"];
         }
      }
   }
   /// <summary>
   /// A missing file takes precedence, then trash, then unreferenced files, then the assignment
   /// count.
   /// </summary>
   public string Status => !File.Exists(Path) ? Localizer.Instance["TileMissing"]
      : Clip?.IsInTrash == true ? Localizer.Instance["LibraryTrash"]
      : Clip is null ? Localizer.Instance["LibraryRecovery"]
      : Assignments == 0 ? Localizer.Instance["LibraryUnassigned"]
      : Assignments == 1 ? Localizer.Instance["LibraryAssignmentCountOne"]
      : Localizer.Instance.Format("LibraryAssignmentCount", Assignments);
   public override string ToString() => $"{Name} · {Status}";
}

/// <summary>
/// Filter option whose title is looked up on each read; Refresh raises a Title change so bound
/// labels follow the current language.
/// </summary>
public sealed class ClipLibraryFilter(string key) : INotifyPropertyChanged
{
   public string Title => Localizer.Instance[key];
   public override string ToString() => Title;
   internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
   public event PropertyChangedEventHandler? PropertyChanged;
}
