using System.Globalization;

namespace UsageMonitor.Core.Services;

/// <summary>A daily log file of the reset strategy's decisions, written only while logging is switched on.</summary>
public sealed class ResetStrategyLog(Func<bool> enabled)
{
    private readonly object _gate = new();

    public string Directory => Path.Combine(AppPaths.DataDirectory, "logs");

    public void Info(string message)
    {
        if (!enabled()) return;
        DateTime now = DateTime.Now;
        lock (_gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(
                    Path.Combine(Directory, $"reset-strategy-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must never stop a warm-up.
            }
        }
    }
}
