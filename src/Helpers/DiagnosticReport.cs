/*
 * Builds the plain-text diagnostic report: a version line, the operating system, localized lines
 * for each permission and device state, an optional call line, and then the latest well-formed
 * entries of diagnostics.log. Only the end of the log is read. Lines are dropped unless they have
 * exactly four tab-separated fields with a parsable time and trace level, so a record cut at the
 * read boundary or damaged text does not appear. When there is no log, no usable entry, or the log
 * cannot be read, a single localized message takes the list's place.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Calsara.Localization;

namespace Calsara.Helpers;

/// <summary>The states the report shows; null device answers mean unknown.</summary>
public sealed record DiagnosticState(
    PermissionStatus Microphone, PermissionStatus Accessibility, bool HotkeysAvailable,
    bool? OutputFound, bool? PreviewFound, bool AudioActive, string? Call);

/// <summary>
/// The diagnostic report: states and recent error identifiers, with no clip names, paths or
/// e-mail addresses.
/// </summary>
public static class DiagnosticReport
{
    public const int MaximumEvents = 40;
    /// <summary>
    /// Reading at most this tail keeps the report quick however large the log has grown.
    /// </summary>
    private const int TailBytes = 64 * 1024;

    public static string Create(string root, DiagnosticState state)
    {
        var text = Localizer.Instance;
        var report = new StringBuilder()
            .AppendLine("CALSARA " + text.Format("SetVersion", Assembly.GetExecutingAssembly().GetName().Version))
            .AppendLine(RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture)
            .AppendLine(text["MicPermission"] + ": " + Permission(state.Microphone))
            .AppendLine(text["AxPermission"] + ": " + Permission(state.Accessibility))
            .AppendLine(text["DiagnosticsHotkeys"] + ": " + YesNo(state.HotkeysAvailable))
            .AppendLine(text["DiagnosticsOutput"] + ": " + YesNo(state.OutputFound))
            .AppendLine(text["DiagnosticsPreview"] + ": " + YesNo(state.PreviewFound))
            .AppendLine(text["DiagnosticsActivity"] + ": " + YesNo(state.AudioActive));
        // A null call line is left out entirely.
        if (state.Call is { } call)
            report.AppendLine(call);
        report.AppendLine().AppendLine(text["DiagnosticsEvents"]);
        foreach (var line in RecentEvents(Path.Combine(root, DiagnosticLog.FileName)))
            report.AppendLine(line);
        return report.ToString();
    }

    private static string Permission(PermissionStatus status) => Localizer.Instance[status switch
    {
        PermissionStatus.Granted => "PermissionGranted",
        PermissionStatus.Denied => "DiagnosticsDenied",
        _ => "DiagnosticsUnknown",
    }];

    /// <summary>
    /// Null maps to the unknown text, matching the null device answers that DiagnosticState allows.
    /// </summary>
    private static string YesNo(bool? value) =>
        Localizer.Instance[value switch { true => "DiagnosticsYes", false => "DiagnosticsNo", null => "DiagnosticsUnknown" }];

    /// <summary>The last well-formed identifiers of the log's end, or the message saying why there are none.</summary>
    internal static IReadOnlyList<string> RecentEvents(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [Localizer.Instance["DiagnosticsNoLog"]];
            // FileShare.ReadWrite lets the report open the log while the trace listener may still
            // be appending to it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Example: a 100 KiB log is read from byte 36 KiB onward. The first line may then
            // start mid-record, and the field checks drop it.
            stream.Seek(Math.Max(0, stream.Length - TailBytes), SeekOrigin.Begin);
            var lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n')
                .Select(line => line.TrimEnd('\r').Split('\t'))
                .Where(fields => fields.Length == 4 && DateTime.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)
                    && Enum.TryParse<TraceEventType>(fields[1], out _))
                .TakeLast(MaximumEvents)
                .Select(fields => string.Join("  ", fields))
                .ToArray();
            // An existing log with no valid entry gives a different message than a missing log.
            return lines.Length > 0 ? lines : [Localizer.Instance["DiagnosticsNoEvents"]];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO or access failure turns into a message line rather than breaking the whole
            // report.
            return [Localizer.Instance["DiagnosticsLogUnavailable"]];
        }
    }
}
