/*
 * Yields a list control's channel rows: the view's underlying source collection when the items
 * source is a ListCollectionView, otherwise the presented items.
 */
using System.Collections;
using System.Linq;
using System.Windows.Data;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Controls;

public static class ChannelRowPresentation {
    public static IEnumerable<ChannelRow> Enumerate(object? itemsSource, IEnumerable presentedItems) {
        ArgumentNullException.ThrowIfNull(presentedItems);
        // Cast fails on any non-ChannelRow in the source collection, whereas OfType quietly skips
        // such presented items.
        return itemsSource is ListCollectionView source
            ? source.SourceCollection.Cast<ChannelRow>()
            : presentedItems.OfType<ChannelRow>();
    }
}
