/*
 * Tests WorkbenchLayoutService against a FileLayoutStore in a per-test temp folder and a fake dock
 * host. The first test saves a custom layout, restores it in a fresh service as on the next start,
 * then checks that Reset stores the default so a later restore brings that back. The theory writes
 * unusable envelopes straight to the store file. Each must map to its outcome and leave the host
 * at its default, and a diagnostic is reported in every case except a missing file.
 */
using EDFStudio.App.Workbench;
using Xunit;

namespace EDFStudio.Tests.App.Workbench;

public sealed class WorkbenchLayoutServiceTests : IDisposable
{
    /// <summary>
    /// A fresh Guid folder per test instance keeps tests from reading each other's saved layout;
    /// xUnit creates an instance per test and disposes it afterwards.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "edfstudio-layout-" + Guid.NewGuid().ToString("N"));

    private string StorePath => Path.Combine(_directory, "workbench-layout.json");

    public void Dispose()
    {
        // The folder exists only if a test saved a layout or wrote an envelope, so its existence
        // is checked first.
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void SavedLayout_IsRestoredOnTheNextStart_AndResetSavesTheDefault()
    {
        var store = new FileLayoutStore(StorePath);
        // Save stores whatever the host serializes, here <custom/>.
        new WorkbenchLayoutService(new FakeLayoutHost { Current = "<custom/>" }, store).Save();

        var nextStart = new FakeLayoutHost();
        var service = new WorkbenchLayoutService(nextStart, store);
        Assert.Equal(LayoutRestoreOutcome.RestoredSaved, service.Restore());
        Assert.Equal("<custom/>", nextStart.Current);

        // Reset is expected to store the default layout: a host that starts at <custom/> ends at
        // the default after restoring.
        service.Reset();
        var afterReset = new FakeLayoutHost { Current = "<custom/>" };
        Assert.Equal(LayoutRestoreOutcome.RestoredSaved, new WorkbenchLayoutService(afterReset, store).Restore());
        Assert.Equal(FakeLayoutHost.DefaultLayout, afterReset.Current);
    }

    /// <summary>
    /// A null envelope means no store file at all. Text that does not parse, and version 1 without
    /// a layout field, both count as corrupt. Version 99 counts as unsupported. A layout the host
    /// refuses counts as an apply failure.
    /// </summary>
    [Theory]
    [InlineData(null, LayoutRestoreOutcome.DefaultNoSavedLayout, false)]
    [InlineData("{ not an envelope", LayoutRestoreOutcome.DefaultAfterCorrupt, true)]
    [InlineData("{\"version\":1}", LayoutRestoreOutcome.DefaultAfterCorrupt, true)]
    [InlineData("{\"version\":99,\"layout\":\"<custom/>\"}", LayoutRestoreOutcome.DefaultAfterUnsupportedVersion, true)]
    [InlineData("{\"version\":1,\"layout\":\"<rejected/>\"}", LayoutRestoreOutcome.DefaultAfterApplyFailed, true)]
    public void UnusableSavedLayout_FallsBackToTheDefault(string? envelope, LayoutRestoreOutcome expected, bool reported)
    {
        if (envelope is not null)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(StorePath, envelope);
        }
        var host = new FakeLayoutHost { Current = "<custom/>" };
        var diagnostics = new List<string>();

        // diagnostics.Add serves as the reporting callback, so the list's length is the number of
        // reports.
        var outcome = new WorkbenchLayoutService(host, new FileLayoutStore(StorePath), diagnostics.Add).Restore();

        Assert.Equal(expected, outcome);
        // Every fallback applies the default through the host, replacing the <custom/> it started
        // with.
        Assert.Equal(FakeLayoutHost.DefaultLayout, host.Current);
        Assert.Equal(reported ? 1 : 0, diagnostics.Count);
    }

    /// <summary>A dock whose layout is a string; it rejects the layout "&lt;rejected/&gt;".</summary>
    private sealed class FakeLayoutHost : IWorkbenchLayoutHost
    {
        public const string DefaultLayout = "<default/>";

        public string Current { get; set; } = DefaultLayout;

        public string? SerializeLayout() => Current;

        /// <summary>
        /// Returning false without changing Current is what leads to the DefaultAfterApplyFailed
        /// outcome.
        /// </summary>
        public bool TryRestoreLayout(string layoutXml)
        {
            if (layoutXml == "<rejected/>")
                return false;
            Current = layoutXml;
            return true;
        }

        public void ApplyDefaultLayout() => Current = DefaultLayout;
    }
}
