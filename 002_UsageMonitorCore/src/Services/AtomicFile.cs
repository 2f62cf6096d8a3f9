namespace UsageMonitor.Core.Services;

internal static class AtomicFile
{
    /// <summary>Writes beside the target and moves over it, so a reader never sees half a file.</summary>
    public static void WriteAllText(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, contents);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
