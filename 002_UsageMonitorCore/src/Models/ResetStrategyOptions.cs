/*
 * Mutable settings for scheduled reset messages: daily times, agent:account targets, retry, idle
 * and verification flags, and the model used for each agent. Times are kept as raw strings and
 * validated only when read through ParsedTimes, and Clone gives a copy whose lists can be edited
 * on their own.
 */
namespace UsageMonitor.Core.Models;

using System.Globalization;

/// <summary>
/// ParsedTimes drops unparsable entries, dedupes, sorts and keeps at most five; for example,
/// "9:00", "09:00", "25:00" and "7:30" become 07:30 and 09:00, because 25:00 is rejected and both
/// forms of nine parse to the same time.
/// </summary>
public sealed class ResetStrategyOptions
{
    /// <summary>Maximum number of schedule times.</summary>
    public const int MaximumTimes = 5;

    public bool Enabled { get; set; }

    /// <summary>Daily fixed times in "H:mm"/"HH:mm" (24-hour).</summary>
    public List<string> Times { get; set; } = [];

    /// <summary>Agent:accountId pairs that receive the reset messages ("claude:0", "codex:1").</summary>
    public List<string> Targets { get; set; } = [];

    public bool WakeFromSleep { get; set; }
    public bool OnlyWhenIdle { get; set; }
    public int RetryMinutes { get; set; }
    public bool VerifyAfterSend { get; set; }
    public string ClaudeModel { get; set; } = "claude-haiku-4-5-20251001";
    public string CodexModel { get; set; } = "gpt-5.3-codex";
    public bool LoggingEnabled { get; set; } = true;

    /// <summary>Parses "H:mm"/"HH:mm" → TimeOnly, rejecting out-of-range values.</summary>
    public static bool TryParseTime(string? text, out TimeOnly time) =>
        TimeOnly.TryParseExact(text?.Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out time);

    /// <summary>Valid, deduplicated schedule times up to <see cref="MaximumTimes"/>.</summary>
    public IReadOnlyList<TimeOnly> ParsedTimes() =>
        Times.Select(text => TryParseTime(text, out var time) ? (TimeOnly?)time : null)
            .OfType<TimeOnly>().Distinct().Order().Take(MaximumTimes).ToArray();

    /// <summary>
    /// Times and Targets are copied with ToList, so adding or removing entries on the clone leaves
    /// this instance's lists unchanged.
    /// </summary>
    public ResetStrategyOptions Clone() => new()
    {
        Enabled = Enabled,
        Times = Times.ToList(),
        Targets = Targets.ToList(),
        WakeFromSleep = WakeFromSleep,
        OnlyWhenIdle = OnlyWhenIdle,
        RetryMinutes = RetryMinutes,
        VerifyAfterSend = VerifyAfterSend,
        ClaudeModel = ClaudeModel,
        CodexModel = CodexModel,
        LoggingEnabled = LoggingEnabled,
    };
}
