/*
 * One reset target; Key joins Agent and AccountId, so codex and 1 give codex:1.
 */
namespace UsageMonitor.Core.Models;

public sealed record ResetStrategyTarget(string Agent, string AccountId, string? Account, string Home, bool Supported)
{
    public string Key => Agent + ":" + AccountId;
}
