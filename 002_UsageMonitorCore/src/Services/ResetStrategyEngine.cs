using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>
/// Decides when the warm-up goes out: a round for every target at each set time of day, retries for the targets
/// that failed, and the manual run. Rounds never overlap.
/// </summary>
public sealed class ResetStrategyEngine
{
    /// <summary>How long before a set time the machine is woken and kept awake.</summary>
    public static readonly TimeSpan WakeLead = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan VerifyDelay = TimeSpan.FromSeconds(30);
    private readonly Func<ResetStrategyOptions> _options;
    private readonly IResetStrategyHost _host;
    private readonly ResetStrategyLog _log;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private DateTimeOffset _lastSlot;
    private bool _running;
    private IReadOnlyList<string> _retryKeys = [];
    private DateTimeOffset _retryAt;

    public ResetStrategyEngine(Func<ResetStrategyOptions> options, IResetStrategyHost host, ResetStrategyLog log, TimeProvider? timeProvider = null)
    {
        _options = options;
        _host = host;
        _log = log;
        _time = timeProvider ?? TimeProvider.System;
        // Times that passed before the app started are not caught up on.
        _lastSlot = _time.GetLocalNow();
    }

    /// <summary>Starts a round, not awaited, when a set time has passed since the last one or a retry is due.</summary>
    public void Tick(CancellationToken cancellationToken)
    {
        ResetStrategyOptions options = _options();
        IReadOnlyList<string> keys;
        lock (_gate)
        {
            DateTimeOffset now = _time.GetLocalNow();
            // A time that passed while the strategy was off, or before it was set, is not caught up on either.
            if (!options.Enabled) _lastSlot = now;
            if (!options.Enabled || _running) return;
            // A target taken out of the targets since it failed is not tried again.
            _retryKeys = _retryKeys.Where(options.Targets.Contains).ToArray();
            DateTimeOffset? slot = Slots(options, now.AddDays(-1)).Where(time => time <= now).Select(time => (DateTimeOffset?)time).LastOrDefault();
            if (slot is { } due && due > _lastSlot)
            {
                _lastSlot = due;
                keys = options.Targets.ToArray();
                _log.Info($"예약 시각 {due:HH:mm} 실행: 대상 {keys.Count}개");
            }
            else if (_retryKeys.Count > 0 && now >= _retryAt)
            {
                _lastSlot = now;
                keys = _retryKeys;
                _log.Info($"실패한 대상 다시 시도: {string.Join(", ", keys)}");
            }
            else
            {
                _lastSlot = now;
                return;
            }
            _running = true;
        }
        _ = RunRoundAsync(keys, options, cancellationToken);
    }

    /// <summary>The manual run: every target at once, still only while the strategy is switched on.</summary>
    public async Task RunNow(CancellationToken cancellationToken)
    {
        ResetStrategyOptions options = _options();
        lock (_gate)
        {
            if (!options.Enabled || _running)
            {
                _log.Info(_running ? "지금 실행 요청: 이미 실행 중이라 건너뜀" : "지금 실행 요청: 초기화 전략이 꺼져 있어 건너뜀");
                return;
            }
            _running = true;
        }
        _log.Info($"지금 실행: 대상 {options.Targets.Count}개");
        await RunRoundAsync(options.Targets.ToArray(), options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The first set time after now, or null while switched off or without times.</summary>
    public DateTimeOffset? NextSlot()
    {
        ResetStrategyOptions options = _options();
        DateTimeOffset now = _time.GetLocalNow();
        return options.Enabled ? Slots(options, now).Where(time => time > now).Select(time => (DateTimeOffset?)time).FirstOrDefault() : null;
    }

    /// <summary>True while a round runs, a retry waits, or the next set time is within the wake lead.</summary>
    public bool IsAwakeNeeded()
    {
        if (!_options().Enabled) return false;
        lock (_gate)
        {
            if (_running || _retryKeys.Count > 0) return true;
        }
        return NextSlot() is { } next && next - _time.GetLocalNow() <= WakeLead;
    }

    /// <summary>Each set time on the given local day and the two days after, in order.</summary>
    private IEnumerable<DateTimeOffset> Slots(ResetStrategyOptions options, DateTimeOffset day)
    {
        IReadOnlyList<TimeOnly> times = options.ParsedTimes();
        DateOnly first = DateOnly.FromDateTime(day.DateTime);
        foreach (DateOnly date in new[] { first, first.AddDays(1), first.AddDays(2) })
        {
            foreach (TimeOnly time in times)
            {
                DateTime local = date.ToDateTime(time);
                yield return new DateTimeOffset(local, _time.LocalTimeZone.GetUtcOffset(local));
            }
        }
    }

    private async Task RunRoundAsync(IReadOnlyList<string> keys, ResetStrategyOptions options, CancellationToken cancellationToken)
    {
        List<string> failed = [];
        try
        {
            IReadOnlyList<ResetStrategyTarget> targets = _host.GetTargets();
            foreach (string key in keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ResetStrategyTarget? target = targets.FirstOrDefault(item => item.Key == key);
                if (target is null || !target.Supported)
                {
                    _log.Info($"{key}: 보낼 수 없는 대상이라 건너뜀");
                    continue;
                }
                try
                {
                    if (!await WarmUpAsync(target, options, cancellationToken).ConfigureAwait(false)) failed.Add(key);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _log.Info($"{key}: 오류 - {exception.Message}");
                    failed.Add(key);
                }
            }
        }
        catch (Exception exception)
        {
            _log.Info($"실행 중단: {exception.Message}");
        }
        finally
        {
            lock (_gate)
            {
                _running = false;
                _retryKeys = failed;
                _retryAt = _time.GetLocalNow().AddMinutes(Math.Max(1, options.RetryMinutes));
            }
            if (failed.Count > 0)
                _log.Info($"{Math.Max(1, options.RetryMinutes)}분 뒤 다시 시도: {string.Join(", ", failed)}");
        }
    }

    /// <summary>False when the target must be tried again.</summary>
    private async Task<bool> WarmUpAsync(ResetStrategyTarget target, ResetStrategyOptions options, CancellationToken cancellationToken)
    {
        if (options.OnlyWhenIdle)
        {
            await _host.RefreshAsync(target.Agent, cancellationToken).ConfigureAwait(false);
            AgentStanding? standing = Standing(target);
            if (standing is null || !standing.Fresh)
            {
                _log.Info($"{target.Key}: 최신 사용량을 읽지 못해 보내지 않음");
                return false;
            }
            if (IsWindowRunning(standing))
            {
                _log.Info($"{target.Key}: 이미 사용 중인 구간이 있어 건너뜀");
                return true;
            }
        }

        ResetStrategySendResult result = await _host.SendAsync(target, options, cancellationToken).ConfigureAwait(false);
        _log.Info($"{target.Key}: 보냄 - 종료 코드 {result.ExitCode}, {result.Elapsed.TotalSeconds:0.0}초, {result.Summary}");
        if (!result.Succeeded) return false;

        if (options.VerifyAfterSend)
        {
            await _host.DelayAsync(VerifyDelay, cancellationToken).ConfigureAwait(false);
            await _host.RefreshAsync(target.Agent, cancellationToken).ConfigureAwait(false);
            AgentStanding? after = Standing(target);
            if (after is null || !IsWindowRunning(after))
            {
                _log.Info($"{target.Key}: 보낸 뒤에도 사용량 구간이 시작되지 않음");
                return false;
            }
            _log.Info($"{target.Key}: 사용량 구간 시작 확인");
        }
        return true;
    }

    private AgentStanding? Standing(ResetStrategyTarget target) =>
        _host.ReadUsage()?.Agents.FirstOrDefault(standing => standing.Agent == target.Agent && standing.AccountId == target.AccountId);

    /// <summary>The first window runs once it has a reset time ahead and some of it is used.</summary>
    private bool IsWindowRunning(AgentStanding standing) =>
        standing.Windows.FirstOrDefault() is { ResetsAt: { } resetsAt, RemainingPercent: < 100 } && resetsAt > _time.GetUtcNow();
}
