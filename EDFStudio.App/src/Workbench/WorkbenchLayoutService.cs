namespace EDFStudio.App.Workbench;

/// <summary>
/// The single restore-full-state → snapshot → discard-when-invalid workflow for the
/// workbench shell. It depends only on the two small contracts it is written against —
/// <see cref="IWorkbenchLayoutHost"/> for the dock and <see cref="ILayoutStore"/> for
/// durable storage — so the restore/save logic can be tested without constructing the
/// dock or touching disk.
/// </summary>
public sealed class WorkbenchLayoutService
{
    private readonly IWorkbenchLayoutHost _host;
    private readonly ILayoutStore _store;
    private readonly Action<string>? _diagnostic;

    /// <param name="host">The dock that captures and applies layout snapshots.</param>
    /// <param name="store">Where the layout envelope is read from and persisted to.</param>
    /// <param name="diagnostic">
    /// Optional one-line message sink. When a persisted layout is discarded the shell
    /// restores the default layout and reports the reason here rather than failing. The
    /// message names only the layout.
    /// </param>
    public WorkbenchLayoutService(IWorkbenchLayoutHost host, ILayoutStore store, Action<string>? diagnostic = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _diagnostic = diagnostic;
    }

    /// <summary>
    /// Restores the last persisted layout, or falls back to the default layout, and
    /// returns how that turned out.
    /// </summary>
    /// <remarks>
    /// Outcomes:
    /// <list type="bullet">
    ///   <item><description>
    ///     A saved envelope that parses and version-checks: the dock is restored to it.
    ///     A migrated envelope is re-persisted in the current version once applied.
    ///   </description></item>
    ///   <item><description>A saved envelope the dock rejects: the default layout.</description></item>
    ///   <item><description>A readable envelope of a different version: the default layout.</description></item>
    ///   <item><description>A corrupt envelope: the default layout.</description></item>
    ///   <item><description>Anything else, such as no saved envelope: the default layout.</description></item>
    /// </list>
    /// </remarks>
    public LayoutRestoreOutcome Restore()
    {
        string? raw;
        try
        {
            raw = _store.Read();
        }
        catch (Exception)
        {
            // Unreadable storage cannot yield a layout to trust; it is treated as if
            // nothing had been saved.
            raw = null;
        }

        // A null raw value, whether nothing was stored or the read failed, goes through TryParse
        // like any other and ends in the default branch.
        var restored = WorkbenchLayoutEnvelope.TryParse(raw);

        switch (restored.Status)
        {
            case LayoutEnvelopeStatus.Ok:
                // Status Ok is taken to guarantee that LayoutXml is non-null, which is why the
                // null-forgiving operator is used.
                if (TryApply(restored.LayoutXml!))
                {
                    // Only a successfully-applied migration is worth persisting.
                    if (restored.WasMigrated)
                    {
                        // The migrated layout is written only after the dock accepts it. If the
                        // write fails, the next launch simply migrates again.
                        PersistMigratedLayout(restored.LayoutXml!);
                    }

                    return LayoutRestoreOutcome.RestoredSaved;
                }

                ApplyDefault("Saved workspace layout could not be applied; using the default layout.");
                return LayoutRestoreOutcome.DefaultAfterApplyFailed;

            case LayoutEnvelopeStatus.UnsupportedVersion:
                // An unknown shape is not applied.
                ApplyDefault("Saved workspace layout is from an unsupported version; using the default layout.");
                return LayoutRestoreOutcome.DefaultAfterUnsupportedVersion;

            case LayoutEnvelopeStatus.Corrupt:
                // Discarded rather than applied — the shell recovers with the default and
                // keeps running.
                ApplyDefault("Saved workspace layout could not be read; using the default layout.");
                return LayoutRestoreOutcome.DefaultAfterCorrupt;

            // The default path applies the default layout directly with no diagnostic, because an
            // absent layout is not an error worth reporting.
            default:
                // No saved layout to restore.
                _host.ApplyDefaultLayout();
                return LayoutRestoreOutcome.DefaultNoSavedLayout;
        }
    }

    /// <summary>
    /// Snapshots the current layout under the envelope's version and persists it.
    /// A storage failure is swallowed deliberately: losing a snapshot to a full or
    /// read-only disk must not crash the workbench.
    /// </summary>
    public void Save()
    {
        try
        {
            // SerializeLayout runs inside the try as well, so a dock that fails to serialize is
            // swallowed just like a storage failure, and the stored layout stays unchanged.
            _store.Write(WorkbenchLayoutEnvelope.Serialize(_host.SerializeLayout()));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Applies the default layout and persists it, so the next launch does not restore
    /// the layout that was reset.
    /// </summary>
    public void Reset()
    {
        _host.ApplyDefaultLayout();
        // If this Save fails silently, the next launch restores the layout that was saved before
        // the reset.
        Save();
    }

    private bool TryApply(string layoutXml)
    {
        try
        {
            return _host.TryRestoreLayout(layoutXml);
        }
        catch (Exception)
        {
            // A dock that rejects the layout XML is reported as a miss and the caller
            // falls back to the default.
            return false;
        }
    }

    private void PersistMigratedLayout(string layoutXml)
    {
        try
        {
            _store.Write(WorkbenchLayoutEnvelope.Serialize(layoutXml));
        }
        catch (Exception)
        {
        }
    }

    private void ApplyDefault(string diagnostic)
    {
        _host.ApplyDefaultLayout();
        _diagnostic?.Invoke(diagnostic);
    }
}
