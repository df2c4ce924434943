using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

/// <summary>What an open document says about its file's structure, captured for a reference.</summary>
public sealed record RecordingReferenceDescriptor(string StructureFingerprint);

/// <summary>The result of checking a file against a recording reference.</summary>
public sealed record RecordingReferenceVerification(RecordingReferenceResolutionKind Kind, string? FullPath, string Message)
{
    public bool Success => Kind == RecordingReferenceResolutionKind.Match;
}

/// <summary>
/// Creates the references a project keeps to its recordings and checks files against them. A file
/// matches a reference only when its size, its content fingerprint (SHA-256 over the length, the
/// first 64 KiB and the last 64 KiB) and the fingerprint of its header structure all agree.
/// </summary>
public sealed class RecordingReferenceService
{
    /// <summary>The identity algorithm this version writes and can verify.</summary>
    public const string Algorithm = "sha256-length-head-tail-64k";

    private const int FingerprintChunkBytes = 65536;

    private readonly IEdfHeaderReader _headerReader;

    public RecordingReferenceService(IEdfHeaderReader headerReader)
    {
        _headerReader = headerReader ?? throw new ArgumentNullException(nameof(headerReader));
    }

    /// <summary>Captures the header structure of an open document.</summary>
    public static RecordingReferenceDescriptor Describe(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new(StructureFingerprint(
            document.Recording.RecordCount,
            document.Recording.RecordDurationSeconds,
            document.Channels.Select(c => (c.Label, c.PhysicalDimension, c.SamplesPerRecord, c.PhysicalMinimum, c.PhysicalMaximum, c.DigitalMinimum, c.DigitalMaximum))));
    }

    /// <summary>
    /// Creates the reference of a recording for a project saved at <paramref name="projectPath"/>:
    /// the path relative to the project's folder, the absolute path, and the file's identity. The
    /// reference id follows from the recording id, so the same recording keeps the same reference id.
    /// </summary>
    public async Task<ProjectRecordingReference> CreateAsync(
        string projectPath,
        string recordingPath,
        RecordingReferenceDescriptor descriptor,
        string recordingId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingId);
        var full = Path.GetFullPath(recordingPath);
        var (length, fingerprint) = await ContentFingerprintAsync(full, cancellationToken).ConfigureAwait(false);
        return new ProjectRecordingReference
        {
            ReferenceId = "reference-" + Hash(recordingId)[..32],
            RelativePath = Path.GetRelativePath(ProjectFolder(projectPath), full),
            AbsolutePathFallback = full,
            Identity = new ProjectRecordingIdentity
            {
                Algorithm = Algorithm,
                Fingerprint = fingerprint,
                StructureFingerprint = descriptor.StructureFingerprint,
                FileLength = length
            }
        };
    }

    /// <summary>
    /// Finds the referenced file for a project at <paramref name="projectPath"/>: first by the
    /// relative path, then by the absolute fallback. The first existing file decides the result.
    /// </summary>
    public async Task<RecordingReferenceVerification> ResolveAsync(
        string projectPath,
        ProjectRecordingReference reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(reference.RelativePath))
            candidates.Add(Path.GetFullPath(Path.Combine(ProjectFolder(projectPath), reference.RelativePath)));
        if (!string.IsNullOrWhiteSpace(reference.AbsolutePathFallback))
            candidates.Add(Path.GetFullPath(reference.AbsolutePathFallback));
        if (candidates.Count == 0)
            return new(RecordingReferenceResolutionKind.InvalidReference, null, "The project entry does not name a recording file.");

        foreach (var candidate in candidates.Where(File.Exists))
            return await VerifyCandidateAsync(reference, candidate, cancellationToken).ConfigureAwait(false);
        return new(RecordingReferenceResolutionKind.Missing, null, "The recording file was not found.");
    }

    /// <summary>Checks whether <paramref name="candidatePath"/> is the referenced recording.</summary>
    public async Task<RecordingReferenceVerification> VerifyCandidateAsync(
        ProjectRecordingReference reference,
        string candidatePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePath);
        if (reference.Identity is not { } identity || !StringComparer.Ordinal.Equals(identity.Algorithm, Algorithm))
            return new(RecordingReferenceResolutionKind.InvalidReference, null, "The project entry has no identity this version can verify.");

        var full = Path.GetFullPath(candidatePath);
        try
        {
            if (!File.Exists(full))
                return new(RecordingReferenceResolutionKind.Missing, null, "The recording file was not found.");
            // The size is the cheap check; the file is read only when it already agrees.
            if (new FileInfo(full).Length != identity.FileLength)
                return Mismatch();
            var (_, fingerprint) = await ContentFingerprintAsync(full, cancellationToken).ConfigureAwait(false);
            if (!StringComparer.Ordinal.Equals(fingerprint, identity.Fingerprint))
                return Mismatch();
            var header = _headerReader.Read(full);
            var structure = StructureFingerprint(
                header.RecordCount,
                header.RecordDurationSeconds,
                header.Signals.Select(s => (s.Label, s.PhysicalDimension, s.SamplesPerRecord ?? 0, s.PhysicalMinimum ?? 0, s.PhysicalMaximum ?? 0, s.DigitalMinimum ?? 0, s.DigitalMaximum ?? 0)));
            return StringComparer.Ordinal.Equals(structure, identity.StructureFingerprint)
                ? new(RecordingReferenceResolutionKind.Match, full, "The recording was verified.")
                : Mismatch();
        }
        catch (InvalidDataException)
        {
            // The header reader reports a malformed header this way; such a file is no match.
            return Mismatch();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(RecordingReferenceResolutionKind.Inaccessible, null, "The recording file could not be read.");
        }
    }

    private static RecordingReferenceVerification Mismatch() =>
        new(RecordingReferenceResolutionKind.Mismatch, null, "The file is not the recording this project refers to.");

    private static string ProjectFolder(string projectPath) =>
        Path.GetDirectoryName(Path.GetFullPath(projectPath)) ?? Path.GetPathRoot(Path.GetFullPath(projectPath))!;

    private static string StructureFingerprint(
        int recordCount,
        double recordDurationSeconds,
        IEnumerable<(string Label, string Unit, int SamplesPerRecord, double PhysicalMinimum, double PhysicalMaximum, int DigitalMinimum, int DigitalMaximum)> signals)
    {
        var basis = new StringBuilder();
        basis.Append(recordCount.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(recordDurationSeconds.ToString("R", CultureInfo.InvariantCulture));
        foreach (var signal in signals)
        {
            basis.Append('\n').AppendJoin('|',
                signal.Label.Trim(),
                signal.Unit.Trim(),
                signal.SamplesPerRecord.ToString(CultureInfo.InvariantCulture),
                signal.PhysicalMinimum.ToString("R", CultureInfo.InvariantCulture),
                signal.PhysicalMaximum.ToString("R", CultureInfo.InvariantCulture),
                signal.DigitalMinimum.ToString(CultureInfo.InvariantCulture),
                signal.DigitalMaximum.ToString(CultureInfo.InvariantCulture));
        }

        return Hash(basis.ToString());
    }

    private static async Task<(long Length, string Fingerprint)> ContentFingerprintAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(stream.Length));
        var first = new byte[(int)Math.Min(FingerprintChunkBytes, stream.Length)];
        await stream.ReadExactlyAsync(first, cancellationToken).ConfigureAwait(false);
        hash.AppendData(first);
        if (stream.Length > first.Length)
        {
            // The tail starts after the head when the file is shorter than two chunks, so no byte
            // is hashed twice.
            stream.Position = Math.Max(first.Length, stream.Length - FingerprintChunkBytes);
            var last = new byte[(int)(stream.Length - stream.Position)];
            await stream.ReadExactlyAsync(last, cancellationToken).ConfigureAwait(false);
            hash.AppendData(last);
        }

        return (stream.Length, Convert.ToHexString(hash.GetHashAndReset()));
    }

    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
