namespace UsageMonitor.Core.Models;

public static class ProviderPalette
{
    /// <summary>The first three are the Codex, Claude and Gemini defaults.</summary>
    public static IReadOnlyList<string> Colors { get; } =
        ["#10A37F", "#D97757", "#4285F4", "#A855F7", "#EAB308", "#EF4444"];
}
