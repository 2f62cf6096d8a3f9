using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>What the reset-strategy engine needs from the program: the accounts, fresh usage, sending and waiting.</summary>
public interface IResetStrategyHost
{
    IReadOnlyList<ResetStrategyTarget> GetTargets();
    Task RefreshAsync(string agent, CancellationToken cancellationToken);
    AgentUsageFile? ReadUsage();
    Task<ResetStrategySendResult> SendAsync(ResetStrategyTarget target, ResetStrategyOptions options, CancellationToken cancellationToken);
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
