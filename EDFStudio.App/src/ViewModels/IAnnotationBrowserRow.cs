/*
 * Declares what the annotation browser binds for each row: a stable identity, preformatted display
 * strings, an accessible name, and flags for text and group rows.
 */
namespace EDFStudio.App.ViewModels;

/// <summary>A row shown in the annotation browser.</summary>
public interface IAnnotationBrowserRow
{
    string StableIdentity { get; }

    string DisplayOnset { get; }

    string DisplayDuration { get; }

    string DisplayKind { get; }

    string Provenance { get; }

    string DisplayText { get; }

    string AccessibleName { get; }

    bool HasText { get; }

    bool IsGroup { get; }
}
