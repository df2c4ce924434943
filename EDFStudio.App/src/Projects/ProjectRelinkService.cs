/*
 * Matches project entries whose recordings are missing against files the user picked, either one
 * file or every .edf or .bdf file beneath a folder. Each pairing is confirmed through the
 * recording reference service's candidate verification. A result is Matched only when the
 * association is one-to-one; otherwise it is Ambiguous or NotMatched, with no path. Folder
 * matching gathers and sorts candidates first, skips verification when file lengths differ, and
 * keeps two maps, entry to paths and path to entries, so uniqueness is checked in both directions.
 */
using System.IO;

namespace EDFStudio.App.Projects;

/// <summary>
/// Associates candidate recording files with unresolved project entries by using existing reference verification.
/// </summary>
public sealed class ProjectRelinkService
{
    private readonly RecordingReferenceService _references;

    /// <summary>Initialises a relink matcher using the recording reference service.</summary>
    /// <param name="references">Recording reference facade.</param>
    /// <exception cref="ArgumentNullException"><paramref name="references"/> is null.</exception>
    public ProjectRelinkService(RecordingReferenceService references)
    {
        _references = references ?? throw new ArgumentNullException(nameof(references));
    }

    /// <summary>Verifies one selected file against all unresolved project entries.</summary>
    /// <param name="unresolved">Missing project entries.</param>
    /// <param name="candidatePath">Selected candidate path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Zero, one or ambiguous-match result.</returns>
    public async Task<ProjectRelinkMatch> MatchFileAsync(
        IReadOnlyList<ProjectRelinkEntry> unresolved,
        string candidatePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(unresolved);
        var matches = new List<ProjectRelinkEntry>();
        foreach (ProjectRelinkEntry entry in unresolved)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every entry is tried against the same file, even after a success, so a file that
            // verifies for several entries is caught rather than given to the first one.
            if ((await _references.VerifyCandidateAsync(entry.Source, candidatePath, cancellationToken)
                .ConfigureAwait(false)).Success)
            {
                matches.Add(entry);
            }
        }

        // For example, two successful entries give Ambiguous with no entry and no path; exactly
        // one gives Matched with the candidate's full path.
        return matches.Count switch
        {
            0 => new ProjectRelinkMatch(ProjectRelinkMatchKind.NotMatched, null, null, "The selected file does not match any missing recording in this project."),
            1 => new ProjectRelinkMatch(ProjectRelinkMatchKind.Matched, matches[0], Path.GetFullPath(candidatePath), "One missing recording was verified."),
            _ => new ProjectRelinkMatch(ProjectRelinkMatchKind.Ambiguous, null, null, "The selected file matches more than one project entry. No reference was changed.")
        };
    }

    /// <summary>Verifies supported files beneath a user-selected folder against unresolved entries.</summary>
    /// <param name="unresolved">Missing project entries.</param>
    /// <param name="folderPath">Folder selected by the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Enumeration result and per-entry association results.</returns>
    public async Task<ProjectFolderRelinkResult> MatchFolderAsync(
        IReadOnlyList<ProjectRelinkEntry> unresolved,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(unresolved);
        string folder = Path.GetFullPath(folderPath ?? throw new ArgumentNullException(nameof(folderPath)));
        // The lazy enumeration is materialised once, so its count can be reported and the loop
        // below does not re-scan the folder.
        string[] candidates = EnumerateCandidates(folder, cancellationToken).ToArray();
        // Keyed by RecordingId with ordinal comparison; ToDictionary throws if two unresolved
        // entries share a RecordingId.
        var pathsByEntry = unresolved.ToDictionary(
            entry => entry.RecordingId,
            _ => new List<string>(),
            StringComparer.Ordinal);
        // Path keys ignore case, matching the case-insensitive sort and Distinct used elsewhere.
        var entriesByPath = new Dictionary<string, List<ProjectRelinkEntry>>(StringComparer.OrdinalIgnoreCase);

        foreach (string candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long length;
            try
            {
                // A file whose length cannot be read is skipped, but it still counts toward the
                // candidate total returned at the end.
                length = new FileInfo(candidate).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Only entries whose stored identity has exactly this file length are verified, so an
            // entry with no identity can never match in folder mode and ends as NotMatched.
            foreach (ProjectRelinkEntry entry in unresolved.Where(entry =>
                entry.Source.Identity is { } identity && identity.FileLength == length))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((await _references.VerifyCandidateAsync(entry.Source, candidate, cancellationToken)
                    .ConfigureAwait(false)).Success)
                {
                    pathsByEntry[entry.RecordingId].Add(candidate);
                    if (!entriesByPath.TryGetValue(candidate, out List<ProjectRelinkEntry>? entries))
                    {
                        entriesByPath[candidate] = entries = new();
                    }

                    entries.Add(entry);
                }
            }
        }

        var matches = new List<ProjectRelinkMatch>(unresolved.Count);
        foreach (ProjectRelinkEntry entry in unresolved)
        {
            string[] paths = pathsByEntry[entry.RecordingId].Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Matched needs one verified path that verified for no other entry. If entries A and B
            // both verify file X, both are Ambiguous; if A verifies X and Y, A is Ambiguous.
            if (paths.Length == 1 && entriesByPath[paths[0]].Count == 1)
            {
                matches.Add(new ProjectRelinkMatch(ProjectRelinkMatchKind.Matched, entry, paths[0], "Recording verified."));
            }
            else if (paths.Length > 0)
            {
                matches.Add(new ProjectRelinkMatch(ProjectRelinkMatchKind.Ambiguous, entry, null, "More than one verified association is possible. No reference was changed."));
            }
            else
            {
                matches.Add(new ProjectRelinkMatch(ProjectRelinkMatchKind.NotMatched, entry, null, "No verified recording was found for this project entry."));
            }
        }

        // The count is the number of supported files found, not the number verified.
        return new ProjectFolderRelinkResult(matches, candidates.Length);
    }

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".edf", ".bdf" };

    private static IEnumerable<string> EnumerateCandidates(string folder, CancellationToken cancellationToken)
    {
        // A missing folder yields no candidates, so every entry comes back NotMatched and the
        // count is zero.
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        // Enumeration recurses, skips directories it cannot open instead of throwing, and skips
        // reparse points so links and junctions are not followed.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var paths = new List<string>();
        foreach (string file in Directory.EnumerateFiles(folder, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (SupportedExtensions.Contains(Path.GetExtension(file)))
            {
                paths.Add(Path.GetFullPath(file));
            }
        }

        // Sorting makes the verification order the same on every run.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            yield return path;
        }
    }
}
