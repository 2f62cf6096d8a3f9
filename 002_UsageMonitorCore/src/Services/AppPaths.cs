namespace UsageMonitor.Core.Services;

public static class AppPaths
{
    /// <summary>
    /// Read on every call, so a changed profile folder (HOME or XDG_DATA_HOME outside Windows) is seen at once.
    /// </summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SS-USAGE");
}
