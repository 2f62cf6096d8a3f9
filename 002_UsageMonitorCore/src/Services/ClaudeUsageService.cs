using System.Text.Json;
using System.Text.RegularExpressions;
using UsageMonitor.Core.Protocol;

namespace UsageMonitor.Core.Services;

/// <summary>Reads each Claude Code account's session and weekly usage from the text of <c>claude /usage</c>.</summary>
public sealed partial class ClaudeUsageService() : AgentAccountService<ClaudeAccountUsage, ClaudeUsageSnapshot>(
    "claude", ConfigVariable, "/login", MonitorConnectionState.ClaudeCliNotFound, checkVersion: false)
{
    private const string ConfigVariable = "CLAUDE_CONFIG_DIR";
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan UsageTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Without force, a refresh within a minute of the last one returns at once.</summary>
    public Task RefreshAsync(bool force = false, CancellationToken cancellationToken = default) =>
        !force && LastRefresh is { } last && DateTimeOffset.UtcNow - last < MinimumInterval
            ? Task.CompletedTask
            : RefreshAccountsAsync(checkVersion: false, cancellationToken);

    private protected override ClaudeAccountUsage CreateUsage(string id, string displayName, string home, ClaudeUsageSnapshot? snapshot, MonitorStatus status) =>
        new(new ClaudeAccount(id, displayName, home), snapshot, status);

    private protected override async Task<(ClaudeUsageSnapshot? Snapshot, MonitorStatus Status, string? Email)> ReadAccountAsync(
        string path, string accountId, string home, IReadOnlyDictionary<string, string>? environment, CancellationToken cancellationToken)
    {
        string? email = ReadEmail(accountId == "0" && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(ConfigVariable))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json")
            : Path.Combine(home, ".claude.json"));
        (_, string output, _) = await AgentProcess.RunAsync(path, ["/usage"], environment, UsageTimeout, cancellationToken).ConfigureAwait(false);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string text = AnsiEscape().Replace(output, "");
        ClaudeUsageWindow? session = ReadSection(text, "Current session", now);
        ClaudeUsageWindow? week = ReadSection(text, "Current week (all models)", now);
        if (session is not null || week is not null)
            return (new ClaudeUsageSnapshot(session, week, now), new MonitorStatus(MonitorConnectionState.Success, "정상"), email);
        return (null, FailureStatus(text), email);
    }

    /// <summary>What a CLI's failing output says: an expired login, no login, or another fault.</summary>
    internal static MonitorStatus FailureStatus(string text) =>
        ContainsAny(text, "401", "expired", "unauthorized")
            ? new(MonitorConnectionState.UnauthorizedMustReinstall, "로그인이 만료되었습니다. 다시 로그인해 주세요.")
            : ContainsAny(text, "login")
                ? new(MonitorConnectionState.LoginRequired, "로그인이 필요합니다.")
                : new(MonitorConnectionState.Error, "사용량을 읽지 못했습니다.");

    private static bool ContainsAny(string text, params string[] words) =>
        words.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>The section's first "N% used" and its "Resets …" line, up to the next blank line.</summary>
    private static ClaudeUsageWindow? ReadSection(string text, string heading, DateTimeOffset now)
    {
        int start = text.IndexOf(heading, StringComparison.Ordinal);
        if (start < 0) return null;
        string section = text[(start + heading.Length)..];
        Match end = SectionEnd().Match(section);
        if (end.Success) section = section[..end.Index];
        Match used = UsedPercent().Match(section);
        if (!used.Success) return null;
        Match resets = ResetsLine().Match(section);
        return new ClaudeUsageWindow(
            Math.Clamp(100 - int.Parse(used.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0, 100),
            resets.Success ? ClaudeResetTimeParser.Parse(resets.Groups[1].Value, now) : null);
    }

    private static string? ReadEmail(string path)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("oauthAccount", out JsonElement account)
                && account.ValueKind == JsonValueKind.Object
                && account.TryGetProperty("emailAddress", out JsonElement email)
                && email.ValueKind == JsonValueKind.String
                    ? email.GetString()
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"\x1B(?:\[[0-9;?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])")]
    private static partial Regex AnsiEscape();

    [GeneratedRegex(@"\r?\n[ \t]*\r?\n")]
    private static partial Regex SectionEnd();

    [GeneratedRegex(@"(\d{1,3})%\s*used", RegexOptions.IgnoreCase)]
    private static partial Regex UsedPercent();

    [GeneratedRegex(@"^\s*Resets\s+(.+?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex ResetsLine();
}
