/*
 * Restores a profile in two stages. Queue writes a request naming the staged files and the
 * top-level entries they will replace. ApplyPending, at the next start, checks the staged files
 * against their recorded lengths and SHA-256 hashes, moves the replaced entries into a .previous-
 * folder and moves the staged ones in. An IO, access, JSON or validation failure undoes what that
 * run placed and moved aside, then removes the request and the stage.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calsara.Helpers;

/// <summary>
/// Queues a prepared restore as a RestoreRequest and applies it at the next start, before anything
/// reads the storage folder. The previous files are kept aside in the storage folder.
/// </summary>
internal static class ProfileRestore
{
    internal const string RequestFile = "restore-request.json";

    internal static void Queue(string storage, PreparedRestore prepared)
    {
        string incoming = Path.Combine(prepared.DirectoryPath, "incoming");
        var request = new RestoreRequest { Stage = prepared.DirectoryPath, Files = prepared.Files };
        // Originals maps each top-level name in incoming to whether storage already has it; only
        // names that existed are moved aside later, but every name is moved in.
        foreach (string name in Directory.EnumerateFileSystemEntries(incoming).Select(Path.GetFileName))
            request.Originals[name!] = Path.Exists(Path.Combine(storage, name!));
        ProfileBackup.WritePrivate(Path.Combine(storage, RequestFile), JsonSerializer.Serialize(request, BackupJsonContext.Default.RestoreRequest));
        prepared.Queued = true;
    }

    /// <summary>The catalog key of the outcome, or null when no restore was pending.</summary>
    internal static string? ApplyPending(string storage)
    {
        string requestPath = Path.Combine(storage, RequestFile);
        if (!File.Exists(requestPath))
            return null;
        // The aside folder is named by UTC time to the second.
        string kept = Path.Combine(storage, ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        var placed = new List<string>();
        RestoreRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize(File.ReadAllText(requestPath), BackupJsonContext.Default.RestoreRequest)
                ?? throw new InvalidDataException("Empty restore request.");
            // A request that had already started was interrupted; its state is unknown.
            if (request.Started)
                throw new InvalidDataException("Restore was interrupted.");
            string incoming = Path.Combine(request.Stage, "incoming");
            // Keys are paths relative to incoming with forward slashes, compared ordinally against
            // the keys of request.Files.
            var staged = Directory.EnumerateFiles(incoming, "*", SearchOption.AllDirectories)
                .ToDictionary(path => Path.GetRelativePath(incoming, path).Replace('\\', '/'), StringComparer.Ordinal);
            // The staged tree must hold exactly the requested files: with three requested and four
            // staged the counts differ and nothing is moved.
            if (staged.Count != request.Files.Count || request.Files.Any(file => !staged.TryGetValue(file.Key, out var path) || Describe(path) != file.Value))
                throw new InvalidDataException("Staged restore does not match its request.");
            // Started is saved before the first move, so a later start that finds it set knows a
            // move sequence was cut off and refuses to continue.
            request.Started = true;
            ProfileBackup.WritePrivate(requestPath, JsonSerializer.Serialize(request, BackupJsonContext.Default.RestoreRequest));
            Directory.CreateDirectory(kept);
            foreach (var (name, existed) in request.Originals)
                if (existed) Move(Path.Combine(storage, name), Path.Combine(kept, name));
            foreach (string name in request.Originals.Keys)
            {
                Move(Path.Combine(incoming, name), Path.Combine(storage, name));
                // A name is recorded only after its move succeeds, so the rollback deletes only
                // entries this run put into storage.
                placed.Add(name);
            }
            Finish(requestPath, request.Stage);
            return "BackupRestored";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            Trace.TraceError("Restore was not applied: {0}", ex);
            try
            {
                // Placed entries are deleted first so the entries kept aside can move back under
                // the same names.
                foreach (string name in placed)
                    Delete(Path.Combine(storage, name));
                if (Directory.Exists(kept))
                {
                    foreach (string path in Directory.EnumerateFileSystemEntries(kept))
                        Move(path, Path.Combine(storage, Path.GetFileName(path)));
                    Directory.Delete(kept);
                }
                // request is null when the file could not be parsed; then only the request file is
                // removed.
                Finish(requestPath, request?.Stage);
            }
            catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException)
            { Trace.TraceError("Restore rollback failed: {0}", rollback); }
            return "BackupKeptPrevious";
        }
    }

    /// <summary>
    /// Length plus lowercase hex SHA-256 of the content, compared with the descriptor stored in the
    /// request.
    /// </summary>
    private static BackupFile Describe(string path)
    {
        using var content = File.OpenRead(path);
        return new BackupFile(content.Length, Convert.ToHexStringLower(SHA256.HashData(content)));
    }

    /// <summary>
    /// Entries may be files or directories, so the kind is checked before moving.
    /// </summary>
    private static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }

    private static void Delete(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else File.Delete(path);
    }

    private static void Finish(string requestPath, string? stage)
    {
        File.Delete(requestPath);
        if (stage is not null && Directory.Exists(stage))
            Directory.Delete(stage, true);
    }
}
