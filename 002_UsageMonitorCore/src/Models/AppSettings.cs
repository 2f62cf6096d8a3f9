namespace UsageMonitor.Core.Models;

/// <summary>Everything the app keeps between runs; saved as a whole by SettingsStore.</summary>
public sealed class AppSettings
{
    public bool ShowCodex { get; set; } = true;
    public bool ShowClaude { get; set; } = true;
    public bool ShowGemini { get; set; }
    public string CodexColor { get; set; } = ProviderPalette.Colors[0];
    public string ClaudeColor { get; set; } = ProviderPalette.Colors[1];
    public string GeminiColor { get; set; } = ProviderPalette.Colors[2];
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    public bool WidgetVisible { get; set; } = true;
    public bool UseMiniWidget { get; set; }
    public bool IsPinned { get; set; }
    public double? WidgetLeft { get; set; }
    public double? WidgetTop { get; set; }
    public double? WidgetWidth { get; set; }
    public double? WidgetHeight { get; set; }
    public double? MiniWidgetLeft { get; set; }
    public double? MiniWidgetTop { get; set; }
    public double? MiniWidgetWidth { get; set; }
    public double? MiniWidgetHeight { get; set; }
    public ResetStrategyOptions ResetStrategy { get; set; } = new();
}
