using System.Globalization;

namespace EDFStudio.App.Updates;

/// <summary>
/// A release version in semantic-version form (<c>major.minor.patch[-prerelease]</c>), ordered by the
/// semantic-version precedence rules. Build metadata after '+' is ignored. A struct, so
/// <c>Max</c> over an empty list throws, as <see cref="UpdateDiscoveryService"/> expects.
/// </summary>
public readonly record struct SemanticUpdateVersion(int Major, int Minor, int Patch, string? PreRelease = null)
    : IComparable<SemanticUpdateVersion>, IComparable
{
    /// <summary>A version with a pre-release part (e.g. <c>1.2.0-preview.1</c>) is a preview.</summary>
    public bool IsPreview => !string.IsNullOrEmpty(PreRelease);

    public static SemanticUpdateVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a semantic version.");

    public static bool TryParse(string? text, out SemanticUpdateVersion version)
    {
        version = default;
        // Null or blank fails; surrounding whitespace is trimmed.
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var core = text.Trim();
        var plus = core.IndexOf('+');
        // Build metadata is cut before looking for '-', so "1.2.0+build-5" has no pre-release
        // part.
        if (plus >= 0)
            core = core[..plus];
        string? preRelease = null;
        // The first '-' starts the pre-release; later dashes belong to it, so "1.0.0-rc-1" gives
        // pre-release "rc-1".
        var dash = core.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = core[(dash + 1)..];
            core = core[..dash];
            // "1.0.0-" and "1.0.0-rc..1" fail: identifiers must be non-empty and hold only ASCII
            // letters, digits and '-'.
            if (preRelease.Length == 0 || preRelease.Split('.').Any(p => p.Length == 0 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')))
                return false;
        }
        var parts = core.Split('.');
        if (parts.Length != 3
            || !TryParsePart(parts[0], out var major)
            || !TryParsePart(parts[1], out var minor)
            || !TryParsePart(parts[2], out var patch))
            return false;
        version = new SemanticUpdateVersion(major, minor, patch, preRelease);
        return true;
    }

    private static bool TryParsePart(string part, out int value) =>
        int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    public int CompareTo(SemanticUpdateVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        // A release ranks above any pre-release of the same numbers.
        if (!IsPreview || !other.IsPreview)
            return IsPreview == other.IsPreview ? 0 : IsPreview ? -1 : 1;
        var mine = PreRelease!.Split('.');
        var theirs = other.PreRelease!.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            // An identifier too large for long counts as alphanumeric.
            var mineIsNumber = long.TryParse(mine[i], NumberStyles.None, CultureInfo.InvariantCulture, out var a);
            var theirsIsNumber = long.TryParse(theirs[i], NumberStyles.None, CultureInfo.InvariantCulture, out var b);
            // Numeric identifiers compare numerically and rank below alphanumeric ones.
            result = mineIsNumber && theirsIsNumber ? a.CompareTo(b)
                : mineIsNumber ? -1
                : theirsIsNumber ? 1
                : string.CompareOrdinal(mine[i], theirs[i]);
            // Math.Sign turns the ordinal difference into -1 or 1.
            if (result != 0) return Math.Sign(result);
        }
        // With all shared identifiers equal, more identifiers rank higher: 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return mine.Length.CompareTo(theirs.Length);
    }

    int IComparable.CompareTo(object? obj) =>
        obj is SemanticUpdateVersion other ? CompareTo(other) : throw new ArgumentException("Not a semantic version.", nameof(obj));

    public static bool operator <(SemanticUpdateVersion left, SemanticUpdateVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemanticUpdateVersion left, SemanticUpdateVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemanticUpdateVersion left, SemanticUpdateVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemanticUpdateVersion left, SemanticUpdateVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        IsPreview ? $"{Major}.{Minor}.{Patch}-{PreRelease}" : $"{Major}.{Minor}.{Patch}";
}
