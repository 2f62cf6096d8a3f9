namespace UsageMonitor.Core.Services;

public static class AppPaths
{
    /// <summary>
    /// Read on every call, so a changed profile folder (HOME or XDG_DATA_HOME outside Windows) is seen at once.
    /// DoNotVerify keeps the path when the profile folder does not exist yet; the stores create it.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SS-USAGE");
}
