/*
 * Tests for the diagnostic log, the report built from it, and the view model that generates and
 * shares that report. Events are written with TraceEvent, using a format string and arguments.
 * DiagnosticReport.RecentEvents reads the log back, skips lines it cannot parse and returns the
 * newest forty, oldest first. The report combines a DiagnosticState with those events. The last
 * test checks that the report's call line matches what MainWindowViewModel shows for the same
 * config.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void TheLogKeepsIdentifiersOnlyAndTheReportListsTheLastForty()
    {
        string root = NewFolder();
        var log = new DiagnosticLog(root);
        // The exception message holds a home path with a user name; the log must keep only the
        // exception's type name.
        var secret = new IOException("/home/someone/clip.wav");
        // Forty-five errors plus one warning are written, more than the forty the report keeps.
        for (int i = 0; i < 45; i++)
            log.TraceEvent(null, "test", TraceEventType.Error, 0, "Clip save failed: {0}", secret);
        // Information events are not written to the log at all.
        log.TraceEvent(null, "test", TraceEventType.Information, 0, "Not an error {0}", "x");
        // Here the argument is a plain string, not an exception, and the stored entry shows a dash
        // in place of an identifier.
        log.TraceEvent(null, "test", TraceEventType.Warning, 0, "Playback failed: {0}", "IOException");
        // A line that does not parse is appended after the last event, and RecentEvents must skip
        // it.
        File.AppendAllText(Path.Combine(root, DiagnosticLog.FileName), "garbage line\n");

        string text = File.ReadAllText(Path.Combine(root, DiagnosticLog.FileName));
        Assert.DoesNotContain("someone", text);
        Assert.DoesNotContain("Not an error", text);
        // Of the 46 stored events the last forty remain, so the first is still an error and the
        // last is the warning; the text after the colon is replaced by the exception type name.
        var events = DiagnosticReport.RecentEvents(Path.Combine(root, DiagnosticLog.FileName));
        Assert.Equal(40, events.Count);
        Assert.EndsWith("Warning  Playback failed  -", events[^1]);
        Assert.EndsWith("Error  Clip save failed  IOException", events[0]);

        // The positional values map onto report lines: the second permission (Denied) is the
        // accessibility line, the null shows as Unknown for preview, the false flag as No for
        // output, and the last string appears as the call line.
        string report = DiagnosticReport.Create(root, new DiagnosticState(PermissionStatus.Granted, PermissionStatus.Denied, true, false, null, true, "Call line"));
        Assert.Contains(Localizer.Instance["AxPermission"] + ": " + Localizer.Instance["DiagnosticsDenied"], report);
        Assert.Contains(Localizer.Instance["DiagnosticsPreview"] + ": " + Localizer.Instance["DiagnosticsUnknown"], report);
        Assert.Contains(Localizer.Instance["DiagnosticsOutput"] + ": " + Localizer.Instance["DiagnosticsNo"], report);
        Assert.Contains("Call line", report);

        // A log file that does not exist yields a single no-log line, and a file with no parseable
        // events yields a single no-events line.
        Assert.Equal([Localizer.Instance["DiagnosticsNoLog"]], DiagnosticReport.RecentEvents(Path.Combine(root, "none.log")));
        File.WriteAllText(Path.Combine(root, "empty.log"), "nothing here\n");
        Assert.Equal([Localizer.Instance["DiagnosticsNoEvents"]], DiagnosticReport.RecentEvents(Path.Combine(root, "empty.log")));
    }

    [AvaloniaFact]
    public async Task ShareHandsOnTheReportAndReportsTheOutcome()
    {
        FreshStorage();
        var viewModel = new DiagnosticsViewModel();
        string? shared = null;
        // Sharing before any report exists does not call the share callback.
        await viewModel.ShareAsync(report => { shared = report; return Task.FromResult(true); });
        Assert.Null(shared);

        await viewModel.GenerateAsync();
        Assert.Contains(Localizer.Instance["DiagnosticsHotkeys"] + ": " + Localizer.Instance["DiagnosticsYes"], viewModel.Report);
        // A callback returning true receives the report and sets the shared status; false clears
        // the status; a throwing callback is caught, shows the failure status and leaves sharing
        // enabled.
        await viewModel.ShareAsync(report => { shared = report; return Task.FromResult(true); });
        Assert.Equal((viewModel.Report, Localizer.Instance["DiagnosticsShared"]), (shared, viewModel.Status));
        await viewModel.ShareAsync(_ => Task.FromResult(false));
        Assert.Null(viewModel.Status);
        await viewModel.ShareAsync(_ => throw new IOException("disk full"));
        Assert.Equal(Localizer.Instance["DiagnosticsShareFailed"], viewModel.Status);
        Assert.True(viewModel.CanShare);
    }

    [AvaloniaFact]
    public async Task TheReportsCallLineIsTheMainWindows()
    {
        FreshStorage();
        var main = new MainWindowViewModel();
        var diagnostics = new DiagnosticsViewModel();
        await diagnostics.GenerateAsync();
        // The report repeats the main window's call status, and after a config edit a new
        // GenerateAsync picks up the own-route text.
        Assert.Contains(main.CallStatus, diagnostics.Report);
        EditConfig(config => config.OutputDeviceName = "Headphones");
        await diagnostics.GenerateAsync();
        Assert.Contains(Localizer.Instance.Format("CallStatusOwnRoute", "Headphones"), diagnostics.Report);
        main.Dispose();
    }
}
