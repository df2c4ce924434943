/*
 * Stores user annotations as an indented camelCase JSON file next to a recording and ties each
 * file to that recording through a length and content fingerprint. Load returns a revision token,
 * the SHA-256 hex of the file bytes, and Save only overwrites an existing sidecar when the caller
 * passes back the token matching its current bytes. A load should therefore come before a save,
 * and each successful save returns the token for the next save. Writes go to a temporary file that
 * then replaces or becomes the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using EDFStudio.Core.Annotations;

namespace EDFStudio.App.Services;

/// <summary>Reads and atomically replaces the versioned recording-adjacent annotation sidecar.</summary>
public sealed class UserAnnotationSidecarStore : IUserAnnotationSidecarStore
{
    /// <summary>The only supported sidecar schema revision.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>File-name suffix appended to the source recording path.</summary>
    public const string Extension = ".edfworkbench.annotations.json";

    /// <summary>The superseded file-name suffix read when no current sidecar exists.</summary>
    public const string LegacyExtension = ".edfstudio.annotations.json";

    /// <summary>
    /// Size of the two slices, at the start and end of the recording, that feed the fingerprint.
    /// </summary>
    private const int FingerprintChunkBytes = 65536;

    /// <inheritdoc />
    public string DefaultPath(string recordingPath)
    {
        var full = Path.GetFullPath(recordingPath);
        var current = full + Extension;
        var legacy = full + LegacyExtension;
        // The legacy path is chosen only when it exists and the current one does not. When neither
        // exists the current suffix is returned, so new sidecars get the current name.
        return File.Exists(current) || !File.Exists(legacy) ? current : legacy;
    }
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <inheritdoc />
    public UserAnnotationLoadResult Load(string recordingPath, string sidecarPath)
    {
        // Declared outside the try so the JsonException handler can still report the token of
        // bytes already read.
        string? revision = null;
        try
        {
            if (!File.Exists(sidecarPath)) return new(UserAnnotationLoadKind.Missing, [], null, "No saved user annotations.");
            var bytes = File.ReadAllBytes(sidecarPath);
            // Uses the same Hash as Save, so this token is exactly what Save compares against the
            // file on disk.
            revision = Hash(bytes);
            var document = JsonSerializer.Deserialize<SidecarDocument>(bytes, JsonOptions);
            if (document is null) return Invalid("The annotation sidecar is empty or invalid.", revision);
            if (document.SchemaVersion != CurrentSchemaVersion) return new(UserAnnotationLoadKind.Unsupported, [], revision, "This annotation sidecar uses an unsupported version.");
            var identity = CreateRecordingIdentity(recordingPath);
            // Both the fingerprint and the stored length must match, or the sidecar is treated as
            // belonging to another recording.
            if (!string.Equals(document.RecordingFingerprint, identity.Fingerprint, StringComparison.Ordinal) || document.RecordingLength != identity.Length)
                return new(UserAnnotationLoadKind.Mismatch, [], revision, "The annotation sidecar belongs to a different recording.");
            var annotations = new List<UserAnnotation>();
            var ids = new HashSet<Guid>();
            // A missing annotations array loads as an empty list rather than being rejected.
            foreach (var item in document.Annotations ?? [])
            {
                // One bad entry rejects the whole file. A repeated Id fails because HashSet.Add
                // returns false the second time it is seen.
                if (item.Id == Guid.Empty || !ids.Add(item.Id) || item.Version < 1 || !double.IsFinite(item.OnsetSeconds) || !double.IsFinite(item.DurationSeconds) || item.Text is null) return Invalid("The annotation sidecar contains invalid entries.", revision);
                annotations.Add(new(item.Id, item.Version, item.OnsetSeconds, item.DurationSeconds, item.Text));
            }
            return new(UserAnnotationLoadKind.Loaded, annotations, revision, "User annotations restored.");
        }
        catch (JsonException) { return Invalid("The annotation sidecar is not valid JSON.", revision); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) { return new(UserAnnotationLoadKind.Failed, [], null, "User annotations could not be restored. The recording is still available."); }
    }

    /// <inheritdoc />
    public UserAnnotationSaveResult Save(string recordingPath, string sidecarPath, IReadOnlyList<UserAnnotation> annotations, string? expectedRevisionToken)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        try
        {
            if (File.Exists(sidecarPath))
            {
                var current = Hash(File.ReadAllBytes(sidecarPath));
                // A null token here means the caller never read this file, for example after a
                // Missing load whose sidecar appeared later, and that also counts as a conflict.
                if (expectedRevisionToken is null || !string.Equals(current, expectedRevisionToken, StringComparison.Ordinal))
                    return new(UserAnnotationSaveKind.Conflict, current, "The annotation sidecar changed outside EDF Workbench. Reload it or use Save As.");
            }

            var identity = CreateRecordingIdentity(recordingPath);
            var document = new SidecarDocument(CurrentSchemaVersion, identity.Fingerprint, identity.Length, [.. annotations.Select(x => new SidecarAnnotation(x.Id, x.Version, x.OnsetSeconds, x.DurationSeconds, x.Text))]);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
            var full = Path.GetFullPath(sidecarPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // A random suffix keeps the temporary name unique, and CreateNew makes the open fail
            // rather than reuse an existing file.
            var temporary = $"{full}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }
                // File.Replace needs an existing destination, so a first save moves the temporary
                // file into place instead.
                if (File.Exists(full)) File.Replace(temporary, full, destinationBackupFileName: null);
                else File.Move(temporary, full);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Hashing the written bytes gives the token Load would compute for this file, so the
            // caller can save again without reloading.
            return new(UserAnnotationSaveKind.Saved, Hash(bytes), "User annotations saved.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return new(UserAnnotationSaveKind.Failed, null, "User annotations could not be saved. Choose another location and try again.");
        }
    }

    private static RecordingIdentity CreateRecordingIdentity(string recordingPath)
    {
        using var stream = new FileStream(recordingPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashing the length first separates recordings whose sampled bytes match but whose sizes
        // differ.
        hash.AppendData(BitConverter.GetBytes(stream.Length));
        var first = new byte[(int)Math.Min(FingerprintChunkBytes, stream.Length)];
        if (first.Length > 0)
        {
            stream.ReadExactly(first);
            hash.AppendData(first);
            if (stream.Length > first.Length)
            {
                // Starting at no less than the end of the first slice prevents overlap. For a
                // 100000-byte file, Position becomes max(65536, 34464) = 65536 and 34464 bytes are
                // read. For a 200000-byte file it becomes 134464 and the final 65536 bytes are
                // read.
                stream.Position = Math.Max(first.Length, stream.Length - FingerprintChunkBytes);
                var last = new byte[(int)(stream.Length - stream.Position)];
                stream.ReadExactly(last);
                hash.AppendData(last);
            }
        }
        return new(stream.Length, Convert.ToHexString(hash.GetHashAndReset()));
    }
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// The message always ends by telling the user the recording itself is still available.
    /// </summary>
    private static UserAnnotationLoadResult Invalid(string message, string? token = null) => new(UserAnnotationLoadKind.Invalid, [], token, message + " The recording is still available.");

    private sealed record RecordingIdentity(long Length, string Fingerprint);
    /// <summary>
    /// These records define the sidecar's JSON shape, and JsonOptions camel-cases their property
    /// names.
    /// </summary>
    private sealed record SidecarDocument(int SchemaVersion, string RecordingFingerprint, long RecordingLength, IReadOnlyList<SidecarAnnotation> Annotations);
    private sealed record SidecarAnnotation(Guid Id, long Version, double OnsetSeconds, double DurationSeconds, string Text);
}
