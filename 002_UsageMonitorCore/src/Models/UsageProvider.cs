namespace UsageMonitor.Core.Models;

public enum UsageProvider
{
    Codex,
    Claude,
    Gemini,
}

public static class UsageProviderExtensions
{
    public static string DisplayName(this UsageProvider provider) => provider switch
    {
        UsageProvider.Codex => "Codex",
        UsageProvider.Claude => "Claude",
        UsageProvider.Gemini => "Gemini",
        _ => throw new ArgumentOutOfRangeException(nameof(provider)),
    };
}
