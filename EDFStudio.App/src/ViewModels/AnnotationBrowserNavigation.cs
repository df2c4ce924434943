using System;
using System.Collections.Generic;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Pure row-based selection navigation for the Annotation Browser.
/// Moves over the supplied rows by
/// position and stable identity, so identical onsets and texts never jump to an arbitrary
/// representative. Moving the selection does <b>not</b> activate the jump command, so a
/// jump to the selected row is always an explicit separate action by the caller.
/// </summary>
public static class AnnotationBrowserNavigation
{
    /// <summary>
    /// Returns the row one step from <paramref name="currentStableIdentity"/> in
    /// <paramref name="items"/>, or <see langword="null"/> when there is no such step: an empty
    /// list, or a move past either end (the selection is unchanged by the caller). Clamping is not
    /// wrapping — the first row has no predecessor and the last row has no successor. Passing a
    /// <see langword="null"/> or unknown identity as the current position moves relative to
    /// nothing: forward starts at the first row, backward starts at the last row.
    /// </summary>
    /// <param name="direction">Must be exactly <c>-1</c> (backward) or <c>1</c> (forward).</param>
    public static AnnotationBrowserItem? Move(
        IReadOnlyList<AnnotationBrowserItem> items, string? currentStableIdentity, int direction)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (direction is not (-1 or 1))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        if (items.Count == 0)
        {
            return null;
        }

        // A null identity takes the same path as one not found in the list.
        int index = currentStableIdentity is null ? -1 : FindIndex(items!, currentStableIdentity);
        // With five rows and an unknown identity, backward selects index 4. From index 4, forward
        // gives 5, which returns null.
        int targetIndex = index < 0
            ? (direction > 0 ? 0 : items.Count - 1)
            : index + direction;

        if (targetIndex < 0 || targetIndex >= items.Count)
        {
            return null;
        }

        return items[targetIndex];
    }

    private static int FindIndex(IReadOnlyList<AnnotationBrowserItem> items, string stableIdentity)
    {
        for (int i = 0; i < items.Count; i++)
        {
            // Identity matching is ordinal and case-sensitive. If identities repeat, the first
            // matching row is the current position.
            if (string.Equals(items[i].StableIdentity, stableIdentity, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
