/*
 * Tests the channel layout session against a JSON store file. Save records a document's channel
 * visibility, pinning and manual scale under a key taken from the recording path. Restore applies
 * them to a document opened later from the same path. Each test works in its own temporary folder
 * from RecordingFiles, which is deleted on Dispose.
 */
using EDFStudio.App.Services;
using Xunit;

namespace EDFStudio.Tests.App.Services;

/// <summary>Per-recording channel layouts saved in the layout file and restored when the recording is opened again.</summary>
public sealed class ChannelLayoutTests : IDisposable
{
    private readonly RecordingFiles _files = new();

    public void Dispose() => _files.Dispose();

    private string StorePath => _files.PathOf("channel-layouts.json");

    [Fact]
    public async Task SavedLayout_IsRestoredWhenTheRecordingIsOpenedAgain()
    {
        var path = _files.Write("night.edf");
        var document = await _files.OpenAsync(path);
        var state = document.State.Presentations;
        var items = state.CaptureSnapshot().Items;
        // Three different kinds of setting are changed: the second channel is hidden, and the
        // first is pinned and given a manual ±100 range.
        state.SetVisibility(items[1].Id, false);
        state.Pin(items[0].Id);
        state.SetScaleManual(items[0].Id, -100, 100);
        new ChannelLayoutSession(new FileChannelLayoutStore(StorePath)).Save(document);

        // A second RecordingFiles gives a new workspace and session manager, so only the store
        // file can carry the layout over. The path still points into the first folder.
        using var restarted = new RecordingFiles();
        var reopened = await restarted.OpenAsync(path);
        var restored = new ChannelLayoutSession(new FileChannelLayoutStore(StorePath)).Restore(reopened);

        Assert.True(restored);
        var snapshot = reopened.State.Presentations.CaptureSnapshot();
        Assert.Equal((true, false), (snapshot.IsVisible(snapshot.Items[0].Id), snapshot.IsVisible(snapshot.Items[1].Id)));
        Assert.True(snapshot.IsPinned(snapshot.Items[0].Id));
        var range = snapshot.GetScaleSetting(snapshot.Items[0].Id).ManualRange!.Value;
        Assert.Equal((-100d, 100d), (range.Minimum, range.Maximum));
    }

    [Fact]
    public async Task Save_AtTheLimit_EvictsAnotherLayout_NotTheOneJustSaved()
    {
        var store = new FileChannelLayoutStore(StorePath);
        // Keys that sort after every hex key, so the new layout's key is the smallest.
        store.Write(Enumerable.Range(0, 100).ToDictionary(i => $"Z{i:D3}", i => new ChannelLayoutRecord($"Z{i:D3}", [])));
        var document = await _files.OpenAsync(_files.Write("night.edf"));

        new ChannelLayoutSession(store).Save(document);

        var saved = store.Read();
        // The store already held 100 entries before the save and still holds 100, so one older
        // entry was dropped to make room.
        Assert.Equal(100, saved.Count);
        Assert.Contains(ChannelLayoutSession.RecordingKey(document.FilePath), saved.Keys);
    }

    [Fact]
    public async Task DamagedLayoutFile_ReadsAsNoLayouts_AndIsRewrittenOnSave()
    {
        // The JSON is cut off inside the layouts array. Restore returns false, and Save replaces
        // the whole file, leaving exactly this document's layout.
        File.WriteAllText(StorePath, "{ \"version\": 1, \"layouts\": [");
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var session = new ChannelLayoutSession(new FileChannelLayoutStore(StorePath));

        Assert.False(session.Restore(document));
        session.Save(document);
        Assert.Single(new FileChannelLayoutStore(StorePath).Read());
    }
}
