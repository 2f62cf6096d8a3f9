using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.App.Services;

/// <summary>
/// App-owned reset-strategy runtime. It observes Codex and Claude Code usage owners, decides when the shared
/// core engine sends its fixed warmup, and delegates process work to that core and its process helper.
/// </summary>
public sealed class ResetStrategyService : IResetStrategyHost, IDisposable
{
    /// <summary>
    /// How often the engine is evaluated while the app runs.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);

    private readonly Func<ResetStrategyOptions> _options;
    private readonly UsageMonitorService _codex;
    private readonly ClaudeUsageService _claude;
    private readonly ResetStrategySender _sender = new();
    private readonly ResetStrategyEngine _engine;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _keepingAwake;
    private string? _registeredWakeSignature;

    public ResetStrategyService(
        Func<ResetStrategyOptions> options,
        UsageMonitorService codex,
        ClaudeUsageService claude,
        System.Windows.Threading.Dispatcher dispatcher)
    {
        _options = options;
        _codex = codex;
        _claude = claude;
        // The logging switch is read on every call, so toggling it takes effect without rebuilding
        // the log.
        Log = new ResetStrategyLog(() => _options().LoggingEnabled);
        _engine = new ResetStrategyEngine(_options, this, Log);
        // The timer fires on the supplied dispatcher, so Tick and its flags run on one thread
        // without locking.
        _timer = new System.Windows.Threading.DispatcherTimer(TickInterval, System.Windows.Threading.DispatcherPriority.Background, (_, _) => Tick(), dispatcher);
        // This is a static event, so Dispose must unsubscribe or the event keeps this instance
        // alive.
        Microsoft.Win32.SystemEvents.PowerModeChanged += HandlePowerModeChanged;
    }

    public ResetStrategyLog Log { get; }

    /// <summary>Called once when the app starts. Re-registers the wake task and schedules the first tick.</summary>
    public void Start(bool launchedByWakeTask)
    {
        ResetStrategyOptions options = _options();
        Log.Info($"앱 시작{(launchedByWakeTask ? " (깨우기 작업으로 실행)" : "")}. {Summary(options)}");
        ApplySettings();
        _timer.Start();
        // An immediate tick means the first evaluation does not wait a full interval.
        Tick();
    }

    /// <summary>Re-register or remove the wake task after the user changes the schedule or its toggles.</summary>
    public void ApplySettings()
    {
        ResetStrategyOptions options = _options();
        // Only re-register when the wake inputs actually changed: every registration is a schtasks call plus an
        // audit-log line, and Save also runs for unrelated changes such as toggling statistics logging.
        SyncWakeTask(options);
        DateTimeOffset? next = _engine.NextSlot();
        Log.Info($"설정 적용. {Summary(options)}{(next.HasValue ? $", 다음 실행 {next.Value:yyyy-MM-dd HH:mm}" : "")}");
    }

    /// <summary>The optional manual "now" button — still honors the feature switch and every condition.</summary>
    public Task RunNowAsync() => _engine.RunNow(_lifetime.Token);

    public IReadOnlyList<ResetStrategyTarget> GetTargets()
    {
        IReadOnlyList<ResetStrategyTarget> codex = _codex.GetResetStrategyTargets();
        IReadOnlyList<ResetStrategyTarget> claude = _claude.GetResetStrategyTargets();
        // Codex targets come first, then Claude, each in its own service's order.
        ResetStrategyTarget[] targets = new ResetStrategyTarget[codex.Count + claude.Count];
        int index = 0;
        foreach (ResetStrategyTarget target in codex)
            targets[index++] = target;
        foreach (ResetStrategyTarget target in claude)
            targets[index++] = target;
        return targets;
    }

    /// <summary>
    /// An agent name other than these two completes without refreshing anything.
    /// </summary>
    Task IResetStrategyHost.RefreshAsync(string agent, CancellationToken cancellationToken) => agent switch
    {
        "codex" => _codex.RefreshAsync(skipCodexVersionCheck: true, cancellationToken),
        "claude" => _claude.RefreshAsync(force: true, cancellationToken),
        _ => Task.CompletedTask
    };

    AgentUsageFile? IResetStrategyHost.ReadUsage() => AgentUsageFileStore.Read();

    Task<ResetStrategySendResult> IResetStrategyHost.SendAsync(ResetStrategyTarget target, ResetStrategyOptions options, CancellationToken cancellationToken)
        => _sender.SendAsync(target, options, cancellationToken);

    // Waits delegated to the framework-neutral engine stay cancellable; real agent work still happens in the
    // separate process helper launched by the core sender.
    Task IResetStrategyHost.DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);

    private void Tick()
    {
        _engine.Tick(_lifetime.Token);
        // A pending warmup is also a pending reschedule: vouch while awake so a sleep window cannot swallow
        // a round that needed other work first (for example a Codex update).
        bool awake = _engine.IsAwakeNeeded();
        // SleepBlocker is called only when the needed state changes, not on every tick.
        if (awake == _keepingAwake)
            return;

        _keepingAwake = awake;
        bool set = SleepBlocker.Set(awake);
        Log.Info(awake ? $"예약 실행을 위해 절전 방지 시작{(set ? "" : " (실패)")}" : "절전 방지 해제");
    }

    private void SyncWakeTask(ResetStrategyOptions options)
    {
        IReadOnlyList<TimeOnly> wakeTimes = options.ParsedTimes();
        // A wake task is wanted only with the feature on, wake-from-sleep on, and at least one
        // valid time.
        bool wanted = options.Enabled && options.WakeFromSleep && wakeTimes.Count > 0;
        string? executable = Environment.ProcessPath;
        // An empty signature means "no task should exist". This includes the case where the
        // executable path is unknown.
        string signature = wanted && executable is not null
            ? executable + "|" + string.Join(',', wakeTimes)
            : "";
        if (signature == _registeredWakeSignature)
            return;

        WakeTaskRegistrar.Result result;
        if (signature.Length > 0)
        {
            result = WakeTaskRegistrar.Register(wakeTimes, ResetStrategyEngine.WakeLead, executable!);
            Log.Info($"깨우기 작업 등록 {(result.Succeeded ? "성공" : "실패")} (각 시각 {ResetStrategyEngine.WakeLead.TotalMinutes:0}분 전): {result.Message}");
        }
        else
        {
            result = WakeTaskRegistrar.Unregister();
            Log.Info($"깨우기 작업 해제 {(result.Succeeded ? "성공" : "실패")}: {result.Message}");
        }
        // A failed call stores null. Null never equals any signature, even an empty one, so the
        // next ApplySettings retries.
        _registeredWakeSignature = result.Succeeded ? signature : null;
    }

    private void HandlePowerModeChanged(object sender, PowerModeChangedEventArgs eventArgs)
    {
        // Power events are only logged. The schedule itself is not recalculated here.
        if (eventArgs.Mode is PowerModes.Resume or PowerModes.Suspend)
        {
            DateTimeOffset? next = _engine.NextSlot();
            Log.Info($"전원 이벤트: {(eventArgs.Mode == PowerModes.Suspend ? "절전 진입" : "절전 해제")}"
                + $"{(next.HasValue ? $", 다음 실행 {next.Value:yyyy-MM-dd HH:mm}" : "")}");
        }
    }

    private static string Summary(ResetStrategyOptions options)
        => $"초기화 전략 {(options.Enabled ? "사용" : "꺼짐")}, 시각 [{string.Join(", ", options.ParsedTimes().Select(time => time.ToString("HH:mm")))}], "
            + $"대상 {options.Targets.Count}개, 절전 깨우기 {(options.WakeFromSleep ? "켬" : "끔")}, "
            + $"시작 전에만 {(options.OnlyWhenIdle ? "켬" : "끔")}, 재확인 {options.RetryMinutes}분, "
            + $"보낸 뒤 확인 {(options.VerifyAfterSend ? "켬" : "끔")}";

    public void Dispose()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
        _timer.Stop();
        // Cancelling before disposing the token source lets in-flight engine work observe
        // cancellation.
        _lifetime.Cancel();
        // The sleep block is released only if this instance currently holds it.
        if (_keepingAwake)
            SleepBlocker.Set(false);
        _lifetime.Dispose();
    }
}
