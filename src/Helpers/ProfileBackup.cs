/*
 * Builds a zip backup of the stored settings, clip list and referenced audio, and stages a restore
 * from such a zip into a private folder under the app storage directory. Export hashes each audio
 * file, renames its reference to "sounds/<sha256><ext>", streams everything into a temporary file
 * with a manifest of sizes and digests, and moves it into place only if the source JSON did not
 * change meanwhile. Restore checks entry names, types, manifest shape, sizes and free space, then
 * copies and verifies each entry, validates the JSON and audio, and records digests of the staged
 * files. CopyAndHashAsync, RejectLink and CreatePrivate are shared by both paths.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calsara.Models;

namespace Calsara.Helpers;

internal sealed class ProfileBackup(
	JsonIoManager jsonIo,
	Func<string, CancellationToken, Task>? validateAudio = null,
	Func<string, long>? availableSpace = null)
{
	/// <summary>
	/// Export allows this many files counting the audio entries plus the two JSON files; restore
	/// allows one more entry for the manifest.
	/// </summary>
	private const int MaximumFiles = 10_002;
	private const int MaximumMetadataBytes = 16 * 1024 * 1024;
	private const long MaximumBytes = 64L * 1024 * 1024 * 1024;
	/// <summary>
	/// Both delegates can be injected; when omitted, audio is checked by AudioAssetStore and free
	/// space is read from the drive holding the path.
	/// </summary>
	private readonly Func<string, CancellationToken, Task> validate = validateAudio ?? AudioAssetStore.ValidateAudioAsync;
	private readonly Func<string, long> readAvailableSpace = availableSpace ?? (path => new DriveInfo(path).AvailableFreeSpace);

	public async Task ExportAsync(string destination, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// The raw text is kept so it can be compared with a fresh read after the archive is
		// written.
		string originalOptions = jsonIo.RetrieveJSONFromFile("options.json");
		string originalClips = jsonIo.RetrieveJSONFromFile("soundclips.json");
		Config config = jsonIo.ConvertObjectsFromJSON<Config>(originalOptions) ?? new();
		config.ValidateAndCorrectGridLayoutSettings();
		config.ApplyGridSizing();
		Dictionary<string, SoundClip> clips = jsonIo.ConvertObjectsFromJSON<Dictionary<string, SoundClip>>(originalClips) ?? [];
		AudioAssetStore assets = new(jsonIo.StorageDirectory);
		Dictionary<string, string> files = new(StringComparer.Ordinal);
		HashSet<string> checkedAudio = new(StringComparer.Ordinal);
		foreach (SoundClip clip in clips.Values)
		{
			// ResolveReference is called on each clip before its AudioFilePath is read, rejected
			// as a link, validated and hashed.
			assets.ResolveReference(clip);
			RejectLink(clip.AudioFilePath);
			// Validation runs once per distinct path, even if several clips point at the same
			// file.
			if (checkedAudio.Add(clip.AudioFilePath))
				await validate(clip.AudioFilePath, token).ConfigureAwait(false);
			using FileStream input = File.OpenRead(clip.AudioFilePath);
			// The name is the lowercase hex SHA-256 plus the lowercased extension, so "Intro.WAV"
			// becomes 64 hex digits followed by ".wav".
			string file = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)) + Path.GetExtension(clip.AudioFilePath).ToLowerInvariant();
			if (!IsAudioName(file)) throw new InvalidDataException("Unsupported backup audio.");
			// Clips with identical bytes and extension share one entry; TryAdd keeps the first
			// source path for that name.
			files.TryAdd("sounds/" + file, clip.AudioFilePath);
			// These edits change only the in-memory clips, which are serialized into the archive
			// further down.
			clip.AudioFilePath = "sounds/" + file;
			clip.ManagedAudioFileName = file;
			clip.ManagedAudioReferenceVersion = 1;
		}
		if (files.Count + 2 > MaximumFiles) throw new InvalidDataException("Too many files in backup.");
		destination = Path.GetFullPath(destination);
		StringComparison comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		// Comparison is case-sensitive only on Linux; the backup may not land inside the storage
		// directory or overwrite any audio file it reads.
		if (destination.StartsWith(Path.GetFullPath(jsonIo.StorageDirectory) + Path.DirectorySeparatorChar, comparison) ||
			files.Values.Any(path => string.Equals(Path.GetFullPath(path), destination, comparison))) throw new IOException("Choose a backup location outside the app data and original audio files.");
		RejectLink(destination);
		// The temporary file sits beside the destination, and a random suffix keeps CreateNew from
		// colliding with a leftover file.
		string temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
		try
		{
			BackupManifest manifest = new();
			long total = 0;
			using (FileStream output = CreatePrivate(temporary))
			{
				// The stream is left open so it can be flushed to disk after disposing the archive
				// writes its central directory.
				using (ZipArchive archive = new(output, ZipArchiveMode.Create, true))
				{
					foreach (KeyValuePair<string, string> file in files)
					{
						token.ThrowIfCancellationRequested();
						RejectLink(file.Value);
						using FileStream input = File.OpenRead(file.Value);
						// A checked sum throws OverflowException instead of wrapping past
						// long.MaxValue.
						total = checked(total + input.Length);
						if (total > MaximumBytes) throw new InvalidDataException("Backup is too large.");
						using Stream entryStream = archive.CreateEntry(file.Key, CompressionLevel.NoCompression).Open();
						// Passing the current length makes the copy fail if the file grew or
						// shrank since it was opened.
						BackupFile result = await CopyAndHashAsync(input, entryStream, input.Length, token).ConfigureAwait(false);
						// The digest of the copied bytes must still match the name computed during
						// the first pass, so edits between the passes abort the export.
						if (!file.Key.StartsWith("sounds/" + result.Sha256, StringComparison.Ordinal)) throw new IOException("Audio changed while creating backup.");
						manifest.Files.Add(file.Key, result);
					}
					Entry("options.json", jsonIo.ConvertObjectsToJSON(config));
					Entry("soundclips.json", jsonIo.ConvertObjectsToJSON(clips));
					// The manifest is written last and is not listed inside itself.
					Entry("manifest.json", JsonSerializer.Serialize(manifest, BackupJsonContext.Default.BackupManifest), record: false);

					void Entry(string name, string value, bool record = true)
					{
						byte[] data = Encoding.UTF8.GetBytes(value);
						if (data.Length > MaximumMetadataBytes) throw new InvalidDataException("Backup metadata is too large.");
						using Stream entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
						entry.Write(data);
						// JSON entries are recorded by their UTF-8 byte count and digest, the same
						// form restore checks against.
						if (record) manifest.Files.Add(name, new BackupFile(data.Length, Convert.ToHexStringLower(SHA256.HashData(data))));
					}
				}
				output.Flush(true);
			}
			token.ThrowIfCancellationRequested();
			// If either source file changed during the export, the throw skips the move and the
			// finally block removes the temporary file.
			if (jsonIo.RetrieveJSONFromFile("options.json") != originalOptions || jsonIo.RetrieveJSONFromFile("soundclips.json") != originalClips)
				throw new IOException("Profile changed while creating backup.");
			File.Move(temporary, destination, true);
		}
		finally
		{
			// After a successful move the temporary path no longer exists, and File.Delete does
			// not throw for a missing file.
			DeleteTemporary(temporary);
		}
	}

	public async Task<PreparedRestore> PrepareRestoreAsync(string source, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// Staging lives under the storage directory; PreparedRestore owns it and deletes it on
		// failure.
		string stage = Path.Combine(jsonIo.StorageDirectory, ".restore-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(stage);
		PreparedRestore prepared = new(stage);
		try
		{
			string incoming = Path.Combine(stage, "incoming");
			Directory.CreateDirectory(incoming);
			Directory.CreateDirectory(Path.Combine(incoming, "sounds"));
			RejectLink(source);
			using (FileStream input = File.OpenRead(source))
			using (ZipArchive archive = new(input, ZipArchiveMode.Read))
			{
				// At least the two JSON files and the manifest must be present.
				if (archive.Entries.Count is < 3 or > MaximumFiles + 1) throw new InvalidDataException("Invalid number of backup entries.");
				// Case-insensitive keys reject names that differ only in case as duplicates.
				Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					string name = entry.FullName;
					// The high 16 bits of the external attributes hold the Unix mode; file-type
					// bits of 0 (none set) or 0x8000 (regular file) pass, while links and
					// directories fail.
					int type = entry.ExternalAttributes >> 16 & 0xf000;
					if (type is not (0 or 0x8000) || !IsEntryName(name) || !entries.TryAdd(name, entry)) throw new InvalidDataException("Invalid or duplicate backup entry.");
				}
				if (!entries.TryGetValue("manifest.json", out ZipArchiveEntry? manifestEntry)) throw new InvalidDataException("Backup manifest is missing.");
				byte[] manifestBytes = await ReadMetadataAsync(manifestEntry, token).ConfigureAwait(false);
				// Shape is checked before deserializing so extra, missing or repeated properties
				// are rejected.
				ValidateManifestStructure(manifestBytes);
				BackupManifest manifest = JsonSerializer.Deserialize(manifestBytes, BackupJsonContext.Default.BackupManifest) ?? throw new InvalidDataException("Backup manifest is empty.");
				// Every entry except the manifest must be listed, so the counts differ by exactly
				// one.
				if (manifest.Version != 1 || manifest.Files == null || manifest.Files.Count != entries.Count - 1 ||
					!manifest.Files.ContainsKey("options.json") || !manifest.Files.ContainsKey("soundclips.json")) throw new InvalidDataException("Unsupported or incomplete backup.");
				long total = 0;
				foreach ((string name, BackupFile record) in manifest.Files)
				{
					// FullName is compared exactly because the lookup ignores case; for audio the
					// first 64 characters after "sounds/" must equal the recorded digest.
					if (name == "manifest.json" || !IsEntryName(name) || !entries.TryGetValue(name, out ZipArchiveEntry? entry) || entry.FullName != name || record == null ||
						record.Bytes < 0 || record.Bytes != entry.Length || !IsDigest(record.Sha256) ||
						(name.StartsWith("sounds/", StringComparison.Ordinal) && name[7..][..64] != record.Sha256)) throw new InvalidDataException("Backup manifest does not match its files.");
					total = checked(total + entry.Length);
					if (total > MaximumBytes || (name.EndsWith(".json", StringComparison.Ordinal) && entry.Length > MaximumMetadataBytes)) throw new InvalidDataException("Backup exceeds size limits.");
				}
				// The declared total plus a 64 MiB margin must fit on the drive holding the
				// staging folder.
				if (readAvailableSpace(incoming) < checked(total + 64L * 1024 * 1024)) throw new IOException("Not enough free space to prepare this backup.");
				foreach ((string name, BackupFile record) in manifest.Files)
				{
					ZipArchiveEntry entry = entries[name];
					// Names were limited by IsEntryName to the JSON files or "sounds/" plus a hex
					// name, so the combined path stays inside the incoming folder.
					string destination = Path.Combine(incoming, name);
					using Stream content = entry.Open();
					using FileStream output = CreatePrivate(destination);
					// The copy must produce exactly the declared byte count and the recorded
					// digest, otherwise the entry is rejected.
					if (await CopyAndHashAsync(content, output, entry.Length, token).ConfigureAwait(false) != record) throw new InvalidDataException("Backup checksum mismatch.");
					output.Flush(true);
				}
				string optionsText = await File.ReadAllTextAsync(Path.Combine(incoming, "options.json"), token).ConfigureAwait(false);
				string clipsText = await File.ReadAllTextAsync(Path.Combine(incoming, "soundclips.json"), token).ConfigureAwait(false);
				Config config = jsonIo.ConvertObjectsFromJSON<Config>(optionsText) ?? throw new InvalidDataException("Missing settings.");
				Dictionary<string, SoundClip> clips = jsonIo.ConvertObjectsFromJSON<Dictionary<string, SoundClip>>(clipsText) ?? throw new InvalidDataException("Missing clips.");
				if (config.WasNormalizedOnLoad) throw new InvalidDataException("Invalid backup settings.");
				HashSet<string> checkedAudio = new(StringComparer.Ordinal);
				foreach (SoundClip clip in clips.Values)
				{
					// Each clip must use the managed naming scheme, its path must be exactly
					// "sounds/" plus that name, and the file must be listed in the manifest.
					if (clip.WasNormalized || clip.ManagedAudioReferenceVersion != 1 ||
						!IsAudioName(clip.ManagedAudioFileName) || clip.AudioFilePath != "sounds/" + clip.ManagedAudioFileName || !manifest.Files.ContainsKey(clip.AudioFilePath)) throw new InvalidDataException("Invalid backup audio reference.");
					if (checkedAudio.Add(clip.AudioFilePath))
						await validate(Path.Combine(incoming, clip.AudioFilePath), token).ConfigureAwait(false);
					// The path now points at the final storage location, although the file is
					// still only staged in the incoming folder.
					clip.AudioFilePath = Path.Combine(jsonIo.StorageDirectory, "sounds", clip.ManagedAudioFileName);
				}
				// Null grid cells are dropped by OfType and empty strings are skipped; any other
				// id must name a clip.
				if (config.GridSoundClipIds.SelectMany(row => row).OfType<string>().Any(id => id.Length > 0 && !clips.ContainsKey(id))) throw new InvalidDataException("Backup grid refers to a missing clip.");
				// Setup, call-device and login fields are reset to their defaults in the staged
				// settings.
				config.WelcomeCompleted = false;
				config.AudioSetupCompletedClip = "";
				config.CallTestPending = false;
				config.IntegratedCallAudio = false;
				config.CallMicrophoneUid = "";
				config.CallLocalOutputUid = "";
				config.CallSetupRevision = 0;
				config.LaunchAtLoginApplied = false;
				WritePrivate(Path.Combine(incoming, "options.json"), jsonIo.ConvertObjectsToJSON(config));
				WritePrivate(Path.Combine(incoming, "soundclips.json"), jsonIo.ConvertObjectsToJSON(clips));
				// Each rewritten JSON file also gets a ".bak" copy with the same content.
				foreach (string name in new[] { "options.json", "soundclips.json" })
					File.Copy(Path.Combine(incoming, name), Path.Combine(incoming, name + ".bak"));
				prepared.ClipCount = clips.Count;
				// Digests are recorded for every staged file, including the ".bak" copies, keyed
				// by a forward-slash path relative to the incoming folder.
				foreach (string path in Directory.EnumerateFiles(incoming, "*", SearchOption.AllDirectories))
				{
					RejectLink(path);
					using FileStream content = File.OpenRead(path);
					prepared.Files.Add(Path.GetRelativePath(incoming, path).Replace('\\', '/'), new BackupFile(content.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(content, token).ConfigureAwait(false))));
				}
			}
			return prepared;
		}
		catch
		{
			// Queued is still false here, so disposal deletes the whole staging folder before
			// rethrowing.
			prepared.Dispose();
			throw;
		}
	}

	private static bool IsEntryName(string name) =>
		name is "options.json" or "soundclips.json" or "manifest.json" || name.StartsWith("sounds/", StringComparison.Ordinal) && IsAudioName(name[7..]);

	/// <summary>
	/// A valid name is 64 lowercase hex digits followed by one listed extension, such as 64 digits
	/// plus ".flac" for 69 characters.
	/// </summary>
	internal static bool IsAudioName(string? name) =>
		name is { Length: > 65 } && IsDigest(name[..64]) && name[64..] is ".wav" or ".mp3" or ".ogg" or ".aac" or ".m4a" or ".flac" or ".opus";

	/// <summary>
	/// Only lowercase hex is accepted, matching what Convert.ToHexStringLower produces.
	/// </summary>
	private static bool IsDigest(string? value) =>
		value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

	private static void ValidateManifestStructure(byte[] bytes)
	{
		using JsonDocument document = JsonDocument.Parse(bytes);
		Expect(document.RootElement, "Version", "Files");
		JsonElement files = document.RootElement.GetProperty("Files");
		if (files.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid manifest files.");
		// Manifest keys differing only in case are rejected, matching the case-insensitive entry
		// lookup.
		HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty property in files.EnumerateObject())
		{
			if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate manifest file.");
			Expect(property.Value, "Bytes", "Sha256");
		}
	}

	private static async Task<byte[]> ReadMetadataAsync(ZipArchiveEntry entry, CancellationToken token)
	{
		// Metadata must be between 1 byte and 16 MiB; the copy below also checks that the real
		// length matches.
		if (entry.Length is <= 0 or > MaximumMetadataBytes) throw new InvalidDataException("Invalid backup metadata size.");
		using Stream source = entry.Open();
		using MemoryStream output = new();
		await CopyAndHashAsync(source, output, entry.Length, token).ConfigureAwait(false);
		return output.ToArray();
	}

	/// <summary>
	/// The limit is the exact expected length: reading past it throws at once, and ending short
	/// throws after the loop.
	/// </summary>
	private static async Task<BackupFile> CopyAndHashAsync(Stream input, Stream output, long limit, CancellationToken token)
	{
		using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		byte[] buffer = new byte[64 * 1024];
		long bytes = 0;
		int read;
		while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
		{
			bytes = checked(bytes + read);
			if (bytes > limit) throw new InvalidDataException("Backup entry exceeds its declared size.");
			hash.AppendData(buffer, 0, read);
			await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
		}
		if (bytes != limit) throw new InvalidDataException("Backup entry is incomplete.");
		return new BackupFile(bytes, Convert.ToHexStringLower(hash.GetHashAndReset()));
	}

	/// <summary>
	/// Only the path itself, as file or directory, and its immediate parent are checked for a link
	/// target.
	/// </summary>
	internal static void RejectLink(string path)
	{
		string? parent = Path.GetDirectoryName(Path.GetFullPath(path));
		if (new FileInfo(path).LinkTarget != null || new DirectoryInfo(path).LinkTarget != null ||
			(parent != null && new DirectoryInfo(parent).LinkTarget != null))
			throw new IOException("Backup paths must not follow symbolic links.");
	}

	/// <summary>
	/// CreateNew fails if the path exists, no sharing is allowed, and on non-Windows systems only
	/// the owner can read and write.
	/// </summary>
	internal static FileStream CreatePrivate(string path) =>
		new(path, new FileStreamOptions
		{
			Mode = FileMode.CreateNew,
			Access = FileAccess.Write,
			Share = FileShare.None,
			UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
		});

	/// <summary>
	/// Text is written without a BOM to a temporary sibling, flushed to disk, then moved over the
	/// target.
	/// </summary>
	internal static void WritePrivate(string path, string text)
	{
		string temp = path + ".writing-" + Guid.NewGuid().ToString("N");
		try
		{
			using (FileStream stream = CreatePrivate(temp))
			{
				stream.Write(new UTF8Encoding(false).GetBytes(text));
				stream.Flush(true);
			}
			File.Move(temp, path, true);
		}
		finally
		{
			DeleteTemporary(temp);
		}
	}

	/// <summary>
	/// IO and access errors are only traced, so cleanup failures never replace the exception
	/// already in flight.
	/// </summary>
	internal static void DeleteTemporary(string path)
	{
		try { File.Delete(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ Trace.TraceWarning("Backup temporary cleanup failed: {0}", ex); }
	}

	/// <summary>
	/// The object must have exactly the expected names with none repeated; {"Bytes":1,"Bytes":2}
	/// fails the distinct count.
	/// </summary>
	internal static void Expect(JsonElement value, params string[] expected)
	{
		if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid manifest object.");
		string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();
		if (actual.Length != expected.Length || actual.Distinct(StringComparer.Ordinal).Count() != expected.Length ||
			expected.Any(name => !value.TryGetProperty(name, out _))) throw new InvalidDataException("Invalid manifest fields.");
	}
}

/// <summary>
/// While Queued is set, Dispose leaves the staging folder in place.
/// </summary>
internal sealed class PreparedRestore(string directory) : IDisposable
{
	public string DirectoryPath { get; } = directory;
	public int ClipCount { get; internal set; }
	internal Dictionary<string, BackupFile> Files { get; } = new(StringComparer.Ordinal);
	internal bool Queued { get; set; }

	public void Dispose()
	{
		if (Queued) return;
		try { Directory.Delete(DirectoryPath, true); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ Trace.TraceWarning("Restore staging cleanup failed: {0}", ex); }
	}
}

/// <summary>
/// A plain settable data holder whose dictionaries compare keys ordinally.
/// </summary>
internal sealed class RestoreRequest
{
	public string Stage { get; set; } = "";
	public Dictionary<string, bool> Originals { get; set; } = new(StringComparer.Ordinal);
	public Dictionary<string, BackupFile> Files { get; set; } = new(StringComparer.Ordinal);
	public bool Started { get; set; }
}
