/*
 * Reads and writes project files. A save wraps the project in a format-and-version envelope and
 * checks any file already at the path against the caller's revision token. It then writes a
 * flushed temporary file and swaps it in, keeping the old file as the backup only when it parsed
 * as a project. Opening a file and reading the backup both go through Parse, which checks the
 * format, then the version, then the project's own rules. Opening also returns the hash of the raw
 * bytes as the token for the next save, and file-system errors come back as result kinds with a
 * user message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EDFStudio.App.Projects;

/// <summary>
/// Project files as indented camelCase JSON, marked by a <c>format</c> name and a
/// <c>schemaVersion</c>. The revision token is the SHA-256 hex of the file's bytes; a save that
/// expects a token replaces the file only while it still has that token. Saves go through a
/// temporary file, and the replaced valid project is kept as <c>&lt;path&gt;.bak</c>, the last
/// valid backup.
/// </summary>
public sealed class FileProjectStore : IProjectFileStore
{
    public const string Extension = ".edfworkbench";

    /// <summary>
    /// Written as the format property and compared ordinally on read; any other value marks the
    /// file as not a project.
    /// </summary>
    public const string FormatName = "edfworkbench-project";

    /// <summary>
    /// Files with versions from 1 up to this value load; a higher version is refused as newer.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public const string BackupSuffix = ".bak";

    /// <summary>
    /// Shared with the recovery store so both write the same camelCase shape; null properties are
    /// left out instead of written as null.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <inheritdoc />
    public async Task<ProjectSaveResult> SaveAsync(
        string path,
        EdfWorkbenchProject project,
        string? expectedRevisionToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        try
        {
            // An absolute path, so the temporary and backup files sit beside the same file however
            // the path was given.
            var full = Path.GetFullPath(path);
            var bytes = Serialize(project);
            var existingIsValid = false;
            if (File.Exists(full))
            {
                var current = await File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false);
                var currentToken = Hash(current);
                existingIsValid = Parse(current).Kind is ProjectReadKind.Loaded or ProjectReadKind.Migrated;
                if (expectedRevisionToken is null)
                {
                    // Save As onto an existing file replaces only a project this version reads,
                    // never an unrelated file or a project of a newer version.
                    if (!existingIsValid)
                        return new(ProjectSaveKind.UnsupportedExistingProject, currentToken, "The existing file is not a project this version can replace. Choose another name.");
                }
                else if (!StringComparer.Ordinal.Equals(currentToken, expectedRevisionToken))
                {
                    // The conflict carries the token now on disk, so the caller learns the file
                    // changed without reading it again.
                    return new(ProjectSaveKind.Conflict, currentToken, "The project file changed outside EDF Workbench. Save it under another name or reopen it.");
                }
            }

            // This is the last check before writing; a cancellation up to here leaves the file on
            // disk untouched.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var temporary = $"{full}.{Guid.NewGuid():N}.tmp";
            try
            {
                // CreateNew refuses an existing file, and WriteThrough together with the flush
                // below puts the bytes on disk before the file takes the project's name.
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    stream.Flush(flushToDisk: true);
                }

                // A valid project being replaced becomes the backup; an invalid one is overwritten
                // so the backup stays the last valid project.
                if (existingIsValid) File.Replace(temporary, full, full + BackupSuffix);
                else File.Move(temporary, full, overwrite: true);
            }
            finally
            {
                // Removes the temporary file when writing, replacing or moving failed; after a
                // successful swap it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }

            // The token is the hash of the bytes just written, the same token OpenAsync would
            // compute from the file now.
            return new(ProjectSaveKind.Saved, Hash(bytes), "Project saved.");
        }
        catch (OperationCanceledException)
        {
            return new(ProjectSaveKind.Cancelled, null, "Project saving stopped. No project was replaced.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become Failed; any other exception passes to the caller.
            return new(ProjectSaveKind.Failed, null, "The project could not be saved. Choose another location and try again.");
        }
    }

    /// <inheritdoc />
    public async Task<ProjectOpenFileResult> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(Path.GetFullPath(path), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(ProjectOpenFileKind.Failed, null, null, exception is FileNotFoundException or DirectoryNotFoundException
                ? "The project file was not found."
                : "The project file could not be read.");
        }

        var token = Hash(bytes);
        var read = Parse(bytes);
        return read.Kind switch
        {
            ProjectReadKind.Loaded => new(ProjectOpenFileKind.Opened, read.Project, token, read.Message),
            ProjectReadKind.Migrated => new(ProjectOpenFileKind.Migrated, read.Project, token, read.Message),
            ProjectReadKind.UnsupportedNewerVersion => new(ProjectOpenFileKind.UnsupportedNewerVersion, null, token, read.Message),
            _ => new(ProjectOpenFileKind.Invalid, null, token, read.Message)
        };
    }

    /// <inheritdoc />
    public ProjectReadResult ReadLastValidBackup(string path)
    {
        try
        {
            var backup = Path.GetFullPath(path) + BackupSuffix;
            if (!File.Exists(backup)) return new(ProjectReadKind.Invalid, null, "No backup of this project exists.");
            // The backup goes through the same Parse, so a damaged backup or one from a newer
            // version is reported as such.
            return Parse(File.ReadAllBytes(backup));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(ProjectReadKind.Invalid, null, "The project backup could not be read.");
        }
    }

    /// <summary>
    /// Rebuilds the JSON so that format and schemaVersion come first, followed by the project's own
    /// properties in their serialized order.
    /// </summary>
    internal static byte[] Serialize(EdfWorkbenchProject project)
    {
        var body = JsonSerializer.SerializeToNode(project, JsonOptions)!.AsObject();
        var document = new JsonObject
        {
            ["format"] = FormatName,
            ["schemaVersion"] = CurrentSchemaVersion
        };
        // Iterates a copy because properties are removed inside the loop. Each value is removed
        // from the body before it is added, since a JsonNode can have only one parent.
        foreach (var (name, value) in body.ToArray())
        {
            body.Remove(name);
            document[name] = value;
        }

        return JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
    }

    internal static ProjectReadResult Parse(byte[] bytes)
    {
        try
        {
            // JsonNode.Parse throws JsonException for malformed JSON, which is caught below. A
            // non-object root, a missing or non-string format, or a different name all give
            // UnsupportedFormat.
            if (JsonNode.Parse(bytes) is not JsonObject document ||
                document["format"] is not JsonValue format || format.GetValueKind() != JsonValueKind.String ||
                !StringComparer.Ordinal.Equals(format.GetValue<string>(), FormatName))
                return new(ProjectReadKind.UnsupportedFormat, null, "The file is not an EDF Workbench project.");
            // For example, a missing schemaVersion or 0 gives Invalid, while 2 against
            // CurrentSchemaVersion 1 gives UnsupportedNewerVersion.
            if (document["schemaVersion"] is not JsonValue version || !version.TryGetValue<int>(out var schemaVersion) || schemaVersion < 1)
                return new(ProjectReadKind.Invalid, null, "The project file has no valid version.");
            if (schemaVersion > CurrentSchemaVersion)
                return new(ProjectReadKind.UnsupportedNewerVersion, null, "The project was saved by a newer version of EDF Workbench.");

            // The envelope keys are dropped so they are not captured into the project's
            // Extensions.
            document.Remove("format");
            document.Remove("schemaVersion");
            var project = document.Deserialize<EdfWorkbenchProject>(JsonOptions);
            return project is not null && IsValid(project)
                ? new(ProjectReadKind.Loaded, project, "Project opened.")
                : new(ProjectReadKind.Invalid, null, "The project file is incomplete or damaged.");
        }
        catch (JsonException)
        {
            return new(ProjectReadKind.Invalid, null, "The project file is not valid JSON.");
        }
    }

    /// <summary>
    /// A project needs its id, a workspace and recordings with distinct non-empty ids; the relink
    /// and merge steps key recordings by id.
    /// </summary>
    private static bool IsValid(EdfWorkbenchProject project) =>
        !string.IsNullOrWhiteSpace(project.ProjectId) &&
        project.Workspace?.Recordings is { } recordings &&
        recordings.All(recording => recording is not null && !string.IsNullOrWhiteSpace(recording.Id)) &&
        recordings.Select(recording => recording.Id).Distinct(StringComparer.Ordinal).Count() == recordings.Count;

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, 64 characters long; tokens are compared ordinally, so
    /// case matters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
