/*
 * Reads one Codex account by starting `codex app-server` with that account's environment and
 * exchanging one JSON line per message: an initialize request, the initialized notification,
 * account/read, then account/rateLimits/read. The two limit windows become a UsageSnapshot. An
 * absent account object means a login is needed, and a server error naming 401 or unauthorized
 * means the login has expired. The whole exchange shares a 30-second budget linked to the caller's
 * token, and the process is ended in every outcome.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Protocol;

namespace UsageMonitor.Core.Services;

/// <summary>
/// Reads each Codex account's rate limits through a short-lived <c>codex app-server</c>: start, ask, end.
/// </summary>
public sealed class UsageMonitorService() : AgentAccountService<CodexAccountUsage, UsageSnapshot>(
    "codex", "CODEX_HOME", "login", MonitorConnectionState.CliNotFound, checkVersion: true)
{
    /// <summary>
    /// Covers the whole exchange from start to last answer, not each request.
    /// </summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The reset strategy skips the version check, which it has no need to repeat before every send.</summary>
    public Task RefreshAsync(bool skipCodexVersionCheck = false, CancellationToken cancellationToken = default) =>
        RefreshAccountsAsync(!skipCodexVersionCheck, cancellationToken);

    private protected override CodexAccountUsage CreateUsage(string id, string displayName, string home, UsageSnapshot? snapshot, MonitorStatus status) =>
        new(new CodexAccount(id, displayName, home), snapshot, status);

    /// <summary>
    /// Returns a snapshot only on success; the e-mail is kept on the expiry path so an expired
    /// account can still be named by it.
    /// </summary>
    private protected override async Task<(UsageSnapshot? Snapshot, MonitorStatus Status, string? Email)> ReadAccountAsync(
        string path, string accountId, string home, IReadOnlyDictionary<string, string>? environment, CancellationToken cancellationToken)
    {
        using Process process = new() { StartInfo = AgentProcess.CreateStartInfo(path, ["app-server"], environment, redirect: true) };
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(SessionTimeout);
        process.Start();
        // Stderr is read and thrown away from the start so the server cannot stall on a full pipe;
        // this copy shares the session's token.
        Task drainError = process.StandardError.BaseStream.CopyToAsync(Stream.Null, limit.Token);
        // Declared outside the try so the expiry handler can return an e-mail already read.
        string? email = null;
        try
        {
            AppServerSession session = new(process.StandardInput, new BoundedJsonLineReader(process.StandardOutput.BaseStream));
            // Request ids 1, 2 and 3 are fixed; each call waits for the answer with its own id.
            await session.RequestAsync(1, "initialize", new JsonObject
            {
                ["clientInfo"] = new JsonObject { ["name"] = "usage-monitor", ["version"] = "1.0.0" },
            }, limit.Token).ConfigureAwait(false);
            // A notification without an id, so no answer is awaited.
            await session.SendAsync(new JsonObject { ["method"] = "initialized" }).ConfigureAwait(false);

            JsonElement account = (await session.RequestAsync(2, "account/read", new JsonObject(), limit.Token).ConfigureAwait(false))
                .GetProperty("account");
            // An account that is null or any other non-object means no one is signed in; a result
            // without an account property throws instead.
            if (account.ValueKind != JsonValueKind.Object)
                return (null, new MonitorStatus(MonitorConnectionState.LoginRequired, "로그인이 필요합니다."), null);
            email = account.TryGetProperty("email", out JsonElement emailElement) && emailElement.ValueKind == JsonValueKind.String
                ? emailElement.GetString()
                : null;

            JsonElement limits = (await session.RequestAsync(3, "account/rateLimits/read", new JsonObject(), limit.Token).ConfigureAwait(false))
                .GetProperty("rateLimits");
            // UpdatedAt is the time of this read, in UTC.
            UsageSnapshot snapshot = new(ReadWindow(limits, "primary"), ReadWindow(limits, "secondary"), DateTimeOffset.UtcNow);
            return (snapshot, new MonitorStatus(MonitorConnectionState.Success, "정상"), email);
        }
        catch (AppServerException exception) when (exception.Message.Contains("401", StringComparison.Ordinal)
            || exception.Message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            // Only the text of the server's error is checked, ordinal for 401 and case-insensitive
            // for unauthorized.
            return (null, new MonitorStatus(MonitorConnectionState.UnauthorizedMustReinstall, "로그인이 만료되었습니다. 다시 로그인해 주세요."), email);
        }
        finally
        {
            // The server lives for one refresh only; closing stdin asks it to end, the kill makes sure.
            try { process.StandardInput.Close(); } catch (IOException) { }
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Awaited last so the stderr copy has ended before the process is disposed;
            // cancellation or an IO error from the killed pipe is expected here.
            try { await drainError.ConfigureAwait(false); } catch (Exception exception) when (exception is OperationCanceledException or IOException) { }
        }
    }

    /// <summary>
    /// A missing or non-object window gives null; inside it, a missing usedPercent counts as 0
    /// used, a missing windowDurationMins as 0 minutes and a missing resetsAt as not started.
    /// </summary>
    private static UsageWindow? ReadWindow(JsonElement limits, string name)
    {
        if (limits.ValueKind != JsonValueKind.Object || !limits.TryGetProperty(name, out JsonElement window) || window.ValueKind != JsonValueKind.Object)
            return null;
        double used = window.TryGetProperty("usedPercent", out JsonElement usedElement) && usedElement.ValueKind == JsonValueKind.Number
            ? usedElement.GetDouble()
            : 0;
        int minutes = window.TryGetProperty("windowDurationMins", out JsonElement minutesElement) && minutesElement.ValueKind == JsonValueKind.Number
            ? minutesElement.GetInt32()
            : 0;
        DateTimeOffset? resetsAt = window.TryGetProperty("resetsAt", out JsonElement resetElement) && resetElement.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(resetElement.GetInt64())
            : null;
        // Examples: 300 minutes gives "5시간", 10080 gives "주간", 120 gives "2시간", 90 gives "1시간" by
        // integer division, 0 gives "0시간", and 2880 gives "2일".
        string label = minutes switch
        {
            300 => "5시간",
            10080 => "주간",
            < 1440 => $"{minutes / 60}시간",
            _ => $"{minutes / 1440}일",
        };
        // Remaining is 100 minus the rounded used share, clamped: 0.6 used rounds to 1 and gives
        // 99, 0.5 rounds to even 0 and gives 100, and 120 gives 0.
        return new UsageWindow(label, Math.Clamp(100 - (int)Math.Round(used), 0, 100), resetsAt);
    }

    /// <summary>One JSON object per line each way; lines that don't answer the pending id are skipped.</summary>
    private sealed class AppServerSession(StreamWriter input, BoundedJsonLineReader output)
    {
        public async Task SendAsync(JsonObject message)
        {
            await input.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
            await input.FlushAsync().ConfigureAwait(false);
        }

        public async Task<JsonElement> RequestAsync(int id, string method, JsonObject parameters, CancellationToken cancellationToken)
        {
            await SendAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters }).ConfigureAwait(false);
            while (true)
            {
                string line = await output.ReadLineAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new AppServerException("app-server가 응답 없이 종료되었습니다.");
                JsonDocument document;
                // Lines that are not JSON are skipped rather than failing the request.
                try { document = JsonDocument.Parse(line); }
                catch (JsonException) { continue; }
                using (document)
                {
                    JsonElement message = document.RootElement;
                    // Notifications and answers to other ids are passed over.
                    if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("id", out JsonElement answered)
                        || answered.ValueKind != JsonValueKind.Number || !answered.TryGetInt32(out int answeredId) || answeredId != id)
                        continue;
                    if (message.TryGetProperty("error", out JsonElement error))
                        throw new AppServerException(error.TryGetProperty("message", out JsonElement text) ? text.GetString() ?? "" : error.GetRawText());
                    // Cloned because the document is disposed when this block ends, and the
                    // returned element must outlive it.
                    return message.GetProperty("result").Clone();
                }
            }
        }
    }

    /// <summary>
    /// Its own type lets the expiry filter catch only errors the server reported.
    /// </summary>
    private sealed class AppServerException(string message) : Exception(message);
}
