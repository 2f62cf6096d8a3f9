using System.Text.Json;
using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>The usage file that the reset strategy and other local tools read.</summary>
public static class AgentUsageFileStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string FilePath => Path.Combine(AppPaths.DataDirectory, "agent-usage.json");

    /// <summary>A missing or unreadable file gives null.</summary>
    public static AgentUsageFile? Read()
    {
        try
        {
            return JsonSerializer.Deserialize<AgentUsageFile>(File.ReadAllText(FilePath), SerializerOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public static void Write(AgentUsageFile file) => AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(file, SerializerOptions));
}
