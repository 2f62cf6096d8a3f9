/*
 * Record pairing one Codex account with a monitor status and a usage snapshot, which may be null.
 */
namespace UsageMonitor.Core.Models;

using UsageMonitor.Core.Services;

public sealed record CodexAccountUsage(CodexAccount Account, UsageSnapshot? Snapshot, MonitorStatus Status);
