namespace UsageMonitor.Core.Models;

/// <summary>One usage window of an exported standing, such as "5시간" or "주간".</summary>
public sealed record AgentUsageWindow(string Label, int RemainingPercent, DateTimeOffset? ResetsAt);
