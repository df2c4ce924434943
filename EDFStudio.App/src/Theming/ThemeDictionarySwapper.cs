using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace EDFStudio.App.Theming;

/// <summary>
/// Replaces the merged palette <see cref="ResourceDictionary"/> in a
/// collection with a different one while preserving every other entry.
/// The palette is one merged dictionary that can be removed and replaced.
/// </summary>
public static class ThemeDictionarySwapper
{
    /// <summary>The key the palette dictionary uses to identify itself.</summary>
    public const string MarkerKey = "Palette.Name";

    /// <summary>
    /// Swaps the first dictionary carrying <see cref="MarkerKey"/> for
    /// <paramref name="newPalette"/>. When no palette dictionary is present,
    /// the new one is inserted at the front.
    /// </summary>
    public static void Swap(
        Collection<ResourceDictionary> merged,
        ResourceDictionary newPalette)
    {
        ArgumentNullException.ThrowIfNull(merged);
        ArgumentNullException.ThrowIfNull(newPalette);

        // The first palette found keeps its position so lookup precedence among the merged
        // dictionaries is unchanged.
        for (int i = 0; i < merged.Count; i++)
        {
            if (!IsPalette(merged[i]))
                continue;

            merged[i] = newPalette;
            // Any other palettes are removed so exactly one stays merged.
            RemoveExtraPalettes(merged, keepIndex: i);
            return;
        }

        // With no palette yet, inserting at index 0 gives later dictionaries precedence over it,
        // since WPF searches merged dictionaries last to first.
        merged.Insert(0, newPalette);
    }

    public static int PaletteCount(Collection<ResourceDictionary> merged)
    {
        ArgumentNullException.ThrowIfNull(merged);

        int count = 0;
        foreach (ResourceDictionary dictionary in merged)
        {
            if (IsPalette(dictionary))
                count++;
        }
        return count;
    }

    private static bool IsPalette(ResourceDictionary dictionary) =>
        dictionary.Contains(MarkerKey);

    private static void RemoveExtraPalettes(
        Collection<ResourceDictionary> merged,
        int keepIndex)
    {
        // Walks backwards so RemoveAt does not shift indices still to be visited, including
        // keepIndex, which lies below any removed entry it is compared against.
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            if (i == keepIndex || !IsPalette(merged[i]))
                continue;

            merged.RemoveAt(i);
        }
    }
}
