/*
 * Pairs an agent with an account ID and an account, compared by value.
 */
namespace UsageMonitor.Core.Models;

public sealed record AgentChoice(string Agent, string AccountId, string Account);
