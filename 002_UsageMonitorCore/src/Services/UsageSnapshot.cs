namespace UsageMonitor.Core.Services;

/// <summary>RemainingPercent is 0–100; ResetsAt is null while the window has not started.</summary>
public sealed record UsageWindow(string Label, int RemainingPercent, DateTimeOffset? ResetsAt);

public sealed record UsageSnapshot(UsageWindow? Primary, UsageWindow? Secondary, DateTimeOffset UpdatedAt);

/// <summary>Id "0" is the CLI's own login; numbered ids are extra homes under the data folder.</summary>
public sealed record CodexAccount(string Id, string DisplayName, string Home);
