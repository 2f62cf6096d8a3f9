/*
 * Record pairing a list of Codex accounts with a selected id and one usage snapshot.
 */
namespace UsageMonitor.Core.Models;

using UsageMonitor.Core.Services;

public sealed record CodexAccountSelection(
    IReadOnlyList<CodexAccount> Accounts,
    string SelectedId,
    UsageSnapshot Snapshot);
