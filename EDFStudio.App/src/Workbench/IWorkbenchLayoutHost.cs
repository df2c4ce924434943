namespace EDFStudio.App.Workbench;

/// <summary>
/// Adapter that turns the dock layout into a string and back.
/// </summary>
public interface IWorkbenchLayoutHost
{
    // Serializes the hosting adapter's complete layout state, or null when there is nothing to save.
    string? SerializeLayout();

    // Restores a previously serialized layout. Returns false when the layout cannot be restored.
    bool TryRestoreLayout(string layoutXml);

    // Applies the workbench's default layout.
    void ApplyDefaultLayout();
}
