/*
 * Immutable snapshot of one agent account's standing: state, remaining percent, limiting window,
 * reset and update times, freshness, usability and windows.
 */
namespace UsageMonitor.Core.Models;

public sealed record AgentStanding(
    string Agent,
    string AccountId,
    string? Account,
    string State,
    int? RemainingPercent,
    string? LimitingWindow,
    DateTimeOffset? ResetsAt,
    DateTimeOffset? UpdatedAt,
    bool Fresh,
    bool Usable,
    IReadOnlyList<AgentUsageWindow> Windows);
