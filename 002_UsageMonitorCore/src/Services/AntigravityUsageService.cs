using System.Text.Json;

namespace UsageMonitor.Core.Services;

/// <summary>
/// Reads the Gemini quota that the Antigravity CLI reports: from <c>agy /usage --json</c> on 1.1.11 and later,
/// else from the cache that the status-line bridge keeps.
/// </summary>
public sealed class AntigravityUsageService : IAsyncDisposable
{
    private static readonly Version JsonUsageVersion = new(1, 1, 11);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private string? _email;
    private Task? _loop;

    public event EventHandler? Changed;

    public UsageSnapshot? Snapshot { get; private set; }

    public MonitorStatus Status { get; private set; } = new(MonitorConnectionState.Updating, "조회 중…");

    public string AccountName => _email ?? "Antigravity";

    /// <summary>The bridge's cache file, written by UsageMonitor.AntigravityBridge.</summary>
    internal static string CachePath => Path.Combine(AppPaths.DataDirectory, "antigravity-status.json");

    public async Task StartAsync()
    {
        await RefreshAsync(_lifetime.Token).ConfigureAwait(false);
        _loop ??= RefreshLoop.RunAsync(RefreshAsync, _lifetime.Token);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            (UsageSnapshot? snapshot, MonitorStatus status) = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // A failed read keeps the last snapshot, which the row shows as earlier data.
            Snapshot = snapshot ?? Snapshot;
            Status = status;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task LoginAsync()
    {
        if (AgentProcess.Find("agy") is { } path)
            await AgentProcess.RunInConsoleAsync(path, ["/login"], null, _lifetime.Token).ConfigureAwait(false);
        await RefreshAsync(_lifetime.Token).ConfigureAwait(false);
    }

    private async Task<(UsageSnapshot?, MonitorStatus)> ReadAsync(CancellationToken cancellationToken)
    {
        if (AgentProcess.Find("agy") is not { } path)
            return (null, new MonitorStatus(MonitorConnectionState.CliNotFound, "agy CLI를 찾을 수 없습니다."));
        try
        {
            (_, string versionText, _) = await AgentProcess.RunAsync(path, ["--version"], null, CommandTimeout, cancellationToken).ConfigureAwait(false);
            string[] words = versionText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0 && Version.TryParse(words[^1].TrimStart('v'), out Version? version) && version >= JsonUsageVersion)
            {
                (int exitCode, string output, _) = await AgentProcess.RunAsync(path, ["/usage", "--json"], null, CommandTimeout, cancellationToken)
                    .ConfigureAwait(false);
                if (exitCode != 0)
                {
                    return (null, ClaudeUsageService.FailureStatus(output));
                }
                using JsonDocument usage = JsonDocument.Parse(output);
                if (usage.RootElement.TryGetProperty("email", out JsonElement email) && email.ValueKind == JsonValueKind.String)
                    _email = email.GetString();
                return (ReadQuotas(usage.RootElement, DateTimeOffset.UtcNow), new MonitorStatus(MonitorConnectionState.Success, "정상"));
            }

            // Older CLIs have no usage command; the status-line bridge stores what they show.
            if (!File.Exists(CachePath))
                return (null, new MonitorStatus(MonitorConnectionState.StatusBridgeRequired, "상태표시줄 연동이 필요합니다."));
            using JsonDocument cache = JsonDocument.Parse(await File.ReadAllTextAsync(CachePath, cancellationToken).ConfigureAwait(false));
            DateTimeOffset updatedAt = cache.RootElement.TryGetProperty("updatedAt", out JsonElement updated)
                && updated.ValueKind == JsonValueKind.String && updated.TryGetDateTimeOffset(out DateTimeOffset value) ? value : File.GetLastWriteTimeUtc(CachePath);
            return (ReadQuotas(cache.RootElement, updatedAt), new MonitorStatus(MonitorConnectionState.Success, "정상"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (null, new MonitorStatus(MonitorConnectionState.Error, "사용량을 읽지 못했습니다: " + exception.Message));
        }
    }

    /// <summary>The first quota is the primary window and the second the secondary one.</summary>
    private static UsageSnapshot ReadQuotas(JsonElement root, DateTimeOffset updatedAt)
    {
        JsonElement[] quotas = root.TryGetProperty("quotas", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToArray()
            : [];
        return new UsageSnapshot(quotas.Length > 0 ? ReadQuota(quotas[0]) : null, quotas.Length > 1 ? ReadQuota(quotas[1]) : null, updatedAt);
    }

    private static UsageWindow ReadQuota(JsonElement quota) => new(
        quota.TryGetProperty("label", out JsonElement label) && label.ValueKind == JsonValueKind.String ? label.GetString()! : "Gemini",
        quota.TryGetProperty("remainingPercent", out JsonElement remaining) && remaining.ValueKind == JsonValueKind.Number
            ? Math.Clamp((int)Math.Round(remaining.GetDouble()), 0, 100)
            : 0,
        quota.TryGetProperty("resetsAt", out JsonElement resetsAt) && resetsAt.ValueKind == JsonValueKind.String && resetsAt.TryGetDateTimeOffset(out DateTimeOffset time) ? time : null);

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
