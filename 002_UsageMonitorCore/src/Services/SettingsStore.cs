using System.Text.Json;
using System.Text.Json.Serialization;
using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

public sealed class SettingsStore
{
    // A widget never shown this run has NaN coordinates; App reads non-finite ones back as "none".
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults, so a damaged file never stops the app.</summary>
    public AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), SerializerOptions) ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>IO errors reach the caller, which keeps the settings in memory and tries again later.</summary>
    public void Save(AppSettings settings) => AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(settings, SerializerOptions));
}
