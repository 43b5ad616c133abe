using System.Diagnostics;
using System.Globalization;

namespace Calsara.Helpers;

/// <summary>
/// Writes each traced error and warning into the local diagnostic log as identifiers only: UTC
/// time, level, the constant message text before its first placeholder, and the exception type.
/// The formatted arguments are never written.
/// </summary>
public sealed class DiagnosticLog(string storageDirectory) : TraceListener
{
    public const string FileName = "diagnostics.log";
    private readonly string path = Path.Combine(storageDirectory, FileName);
    private readonly object gate = new();

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
    {
        if (eventType > TraceEventType.Warning)
            return;
        string area = (format ?? "").Split('{', ':')[0].Trim();
        string type = args?.OfType<Exception>().FirstOrDefault()?.GetType().Name ?? "-";
        string line = string.Join('\t', DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), eventType, area, type) + "\n";
        try
        {
            lock (gate)
                File.AppendAllText(path, line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message) =>
        TraceEvent(eventCache, source, eventType, id, message, null);

    /// <summary>Plain writes carry no level and may hold any text, so they are left out.</summary>
    public override void Write(string? message) { }

    public override void WriteLine(string? message) { }
}
