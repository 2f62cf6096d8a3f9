using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>Writes the usage file again on every change of the three usage services.</summary>
public sealed class AgentUsageExporter : IDisposable
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);
    private readonly UsageMonitorService _codex;
    private readonly ClaudeUsageService _claude;
    private readonly AntigravityUsageService _gemini;
    private readonly object _gate = new();

    public AgentUsageExporter(UsageMonitorService codex, ClaudeUsageService claude, AntigravityUsageService gemini)
    {
        _codex = codex;
        _claude = claude;
        _gemini = gemini;
        _codex.Changed += Export;
        _claude.Changed += Export;
        _gemini.Changed += Export;
    }

    private void Export(object? sender, EventArgs eventArgs)
    {
        // Written synchronously so a reader that refreshed a service sees the result as soon as the refresh returns.
        lock (_gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            List<AgentStanding> standings = [];
            foreach (CodexAccountUsage usage in _codex.Accounts)
                standings.Add(Standing("codex", usage.Account.Id, usage.Account.DisplayName, usage.Status, Windows(usage.Snapshot), usage.Snapshot?.UpdatedAt, now));
            foreach (ClaudeAccountUsage usage in _claude.Accounts)
            {
                ClaudeUsageSnapshot? snapshot = usage.Snapshot;
                AgentUsageWindow?[] windows =
                [
                    snapshot?.Session is { } session ? new AgentUsageWindow("5시간", session.RemainingPercent, session.ResetsAt) : null,
                    snapshot?.Week is { } week ? new AgentUsageWindow("주간", week.RemainingPercent, week.ResetsAt) : null,
                ];
                standings.Add(Standing("claude", usage.Account.Id, usage.Account.DisplayName, usage.Status, windows.OfType<AgentUsageWindow>().ToArray(), snapshot?.UpdatedAt, now));
            }
            standings.Add(Standing("gemini", "0", _gemini.AccountName, _gemini.Status, Windows(_gemini.Snapshot), _gemini.Snapshot?.UpdatedAt, now));

            AgentStanding? best = standings.Where(standing => standing.Fresh && standing.Usable).MaxBy(standing => standing.RemainingPercent);
            AgentChoice? choice = best is null ? null : new AgentChoice(best.Agent, best.AccountId, best.Account ?? "");
            try
            {
                AgentUsageFileStore.Write(new AgentUsageFile(now, standings, choice));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The next change writes the file again.
            }
        }
    }

    private static AgentUsageWindow[] Windows(UsageSnapshot? snapshot) => new[] { snapshot?.Primary, snapshot?.Secondary }
        .OfType<UsageWindow>()
        .Select(window => new AgentUsageWindow(window.Label, window.RemainingPercent, window.ResetsAt))
        .ToArray();

    /// <summary>The window with least remaining limits the account; it is usable while that one has any left.</summary>
    private static AgentStanding Standing(
        string agent, string accountId, string account, MonitorStatus status, IReadOnlyList<AgentUsageWindow> windows,
        DateTimeOffset? updatedAt, DateTimeOffset now)
    {
        AgentUsageWindow? limiting = windows.MinBy(window => window.RemainingPercent);
        return new AgentStanding(
            agent, accountId, account, status.State.ToString(), limiting?.RemainingPercent, limiting?.Label, limiting?.ResetsAt, updatedAt,
            Fresh: updatedAt is { } updated && now - updated <= FreshFor,
            Usable: status.State == MonitorConnectionState.Success && limiting?.RemainingPercent > 0,
            windows);
    }

    public void Dispose()
    {
        _codex.Changed -= Export;
        _claude.Changed -= Export;
        _gemini.Changed -= Export;
    }
}
