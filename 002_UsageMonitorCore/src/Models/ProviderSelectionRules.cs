namespace UsageMonitor.Core.Models;

using UsageMonitor.Core.Services;

public static class ProviderSelectionRules
{
    /// <summary>
    /// The first provider, in Codex, Claude, Gemini order, that went from hidden to shown; hiding one gives null.
    /// </summary>
    public static UsageProvider? NewlyEnabled(
        bool oldCodex, bool oldClaude, bool oldGemini, bool newCodex, bool newClaude, bool newGemini) =>
        !oldCodex && newCodex ? UsageProvider.Codex
        : !oldClaude && newClaude ? UsageProvider.Claude
        : !oldGemini && newGemini ? UsageProvider.Gemini
        : null;

    /// <summary>A provider that has data or is still reading it needs no message.</summary>
    public static bool ShouldNotifyUnavailable(MonitorConnectionState state) =>
        state is not (MonitorConnectionState.Success or MonitorConnectionState.Updating);
}
