namespace UsageMonitor.Core.Services;

/// <summary>Id "0" is the CLI's own login; numbered ids are extra config folders under the data folder.</summary>
public sealed record ClaudeAccount(string Id, string DisplayName, string Home);

public sealed record ClaudeUsageWindow(int RemainingPercent, DateTimeOffset? ResetsAt);

public sealed record ClaudeUsageSnapshot(ClaudeUsageWindow? Session, ClaudeUsageWindow? Week, DateTimeOffset UpdatedAt);

/// <summary>Snapshot is null until the first successful read and keeps the last one after a failure.</summary>
public sealed record ClaudeAccountUsage(ClaudeAccount Account, ClaudeUsageSnapshot? Snapshot, MonitorStatus Status);

public static class ClaudeResetDisplay
{
    /// <summary>The countdown in the form the Codex rows use, then the local reset time while it lies ahead.</summary>
    public static string Format(ClaudeUsageWindow? window, DateTimeOffset now)
    {
        if (window?.ResetsAt is not { } resetsAt) return "초기화 정보 없음";
        TimeSpan span = resetsAt - now;
        if (span <= TimeSpan.Zero) return "초기화됨";
        string countdown = span.TotalDays >= 1 ? $"{(int)span.TotalDays}일 {span.Hours}시간 후"
            : span.TotalHours >= 1 ? $"{(int)span.TotalHours}시간 {span.Minutes}분 후"
            : $"{Math.Max(1, span.Minutes)}분 후";
        return countdown + " · " + resetsAt.ToLocalTime().ToString("M/d HH:mm");
    }
}
