/*
 * Builds a diagnostics report and hands it to a caller's share action. GenerateAsync runs the
 * generator, by default BuildAsync or one passed to the internal constructor, and stores its text
 * in Report. ShareAsync passes that text to a callback. IsBusy keeps the two from overlapping, and
 * each notifies all properties before and after its work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calsara.Helpers;
using Calsara.Helpers.Audio;
using Calsara.Localization;

namespace Calsara.ViewModels;

public sealed class DiagnosticsViewModel : ViewModelBase
{
   private readonly Func<Task<string>> _generate;
   private string? _statusKey;

   public DiagnosticsViewModel() : this(null) {}

   /// <summary>
   /// A null generator falls back to BuildAsync.
   /// </summary>
   internal DiagnosticsViewModel(Func<Task<string>>? generate) => _generate = generate ?? BuildAsync;

   public bool IsBusy { get; private set; }
   public string Report { get; private set; } = "";
   public bool CanShare => !IsBusy && Report.Length > 0;
   public string? Status => _statusKey is { } key ? Localizer.Instance[key] : null;

   public async Task GenerateAsync()
   {
      if (IsBusy)
         return;
      IsBusy = true; _statusKey = "DiagnosticsWorking"; OnPropertyChanged(string.Empty);
      // A failure clears Report, which also turns CanShare off.
      try { Report = await _generate(); _statusKey = null; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      { Report = ""; _statusKey = "DiagnosticsFailed"; }
      finally { IsBusy = false; OnPropertyChanged(string.Empty); }
   }

   /// <summary>
   /// Hands the report to the callback (copy or save); nothing happens while busy or without a
   /// report.
   /// </summary>
   public async Task ShareAsync(Func<string, Task<bool>> share)
   {
      if (!CanShare)
         return;
      IsBusy = true; _statusKey = null; OnPropertyChanged(string.Empty);
      // The shared status appears only when the callback returns true; false leaves no status.
      try { if (await share(Report)) _statusKey = "DiagnosticsShared"; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
      { _statusKey = "DiagnosticsShareFailed"; }
      finally { IsBusy = false; OnPropertyChanged(string.Empty); }
   }

   private Task<string> BuildAsync()
   {
      // Null marks a device check that did not complete, as distinct from a device that is absent.
      bool? hardwareReady = null, previewReady = null;
      try
      {
         var devices = SoundEngine.GetOutputDevices();
         hardwareReady = devices.Contains(ConfigManager.Config.OutputDeviceName, StringComparer.Ordinal);
         previewReady = devices.Contains(ConfigManager.Config.PreviewOutputDeviceName, StringComparer.Ordinal);
      }
      catch (Exception ex) when (ex is InvalidOperationException or IOException)
      { Trace.TraceWarning("Diagnostic device query failed: {0}", ex.GetType().Name); }
      var setup = new DiagnosticState(MacPermissions.Microphone(), MacPermissions.Accessibility(),
         HotkeysManager.IsAvailable, hardwareReady, previewReady, SoundEngine.HasActivity,
         (SoundEngine as MSoundEngine)?.GetCallDiagnostic(Splat.Locator.Current.GetService<BlackHoleSetup>(), Splat.Locator.Current.GetService<CallForwarding>()));
      string root = Splat.Locator.Current.GetService<JsonIoManager>().StorageDirectory;
      // Device and permission state is gathered on the calling thread; only the report itself is
      // built on the thread pool.
      return Task.Run(() => DiagnosticReport.Create(root, setup));
   }
}
