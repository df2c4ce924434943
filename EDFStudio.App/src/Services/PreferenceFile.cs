namespace EDFStudio.App.Services;

/// <summary>
/// The per-user files the workbench keeps beside its other preference files, and the one way they
/// are replaced.
/// </summary>
internal static class PreferenceFile
{
    /// <summary>The file's path in the per-user local application data folder.</summary>
    public static string DefaultPath(string fileName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EDFWorkbench",
            fileName);

    /// <summary>
    /// Writes beside the target and moves the copy over it, so the file holds either the old or
    /// the new contents, never a partial file. Failures reach the caller.
    /// </summary>
    public static void WriteAtomically(string path, string contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, contents);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
