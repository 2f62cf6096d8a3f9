namespace UsageMonitor.Core.Models;

/// <summary>The exported usage file: one standing per account, and the account best used next.</summary>
public sealed record AgentUsageFile(DateTimeOffset UpdatedAt, IReadOnlyList<AgentStanding> Agents, AgentChoice? Choice);
