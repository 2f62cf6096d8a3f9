/*
 * Drives ResetStrategyEngine with a hand-moved clock and a host whose wait returns at once, so
 * scheduled rounds, retries and wake decisions are checked without real time passing. Setup wires
 * the codex, claude and gemini services, an exporter, the Host, a log gated on
 * Options.LoggingEnabled, and the engine. The engine reads Options through a getter, so tests
 * change settings mid-test. Tick starts a round in the background, so tests call RoundEndedAsync,
 * which waits until IsAwakeNeeded turns false, before asserting.
 */
using System.Text.Json.Nodes;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class ResetStrategyTests
{
    /// <summary>
    /// Today at 10:00 UTC; ManualTime reports UTC as the local zone, so a set time such as "10:01"
    /// falls at Start plus one minute.
    /// </summary>
    private static readonly DateTimeOffset Start = new(DateTime.UtcNow.Date.AddHours(10), TimeSpan.Zero);

    [Fact]
    public async Task RunNow_SendsToEverySavedTarget_AndTheirWindowsStart()
    {
        await using Setup setup = await Setup.SignedInAsync(new() { Enabled = true, Targets = ["codex:0", "claude:0"] });

        await setup.Engine.RunNow(CancellationToken.None);

        Assert.Equal(["codex:0", "claude:0"], setup.Host.Sent);
        await setup.Codex.RefreshAsync();
        await setup.Claude.RefreshAsync(force: true);
        // A non-null ResetsAt after refreshing shows each send started that account's window.
        Assert.NotNull(setup.Codex.Accounts[0].Snapshot!.Primary!.ResetsAt);
        Assert.NotNull(setup.Claude.Accounts[0].Snapshot!.Session!.ResetsAt);
    }

    [Fact]
    public async Task Disabled_SendsNothing_AndLogsOnlyWhileLoggingIsOn()
    {
        // Enabled is left at its default, which must be off here: neither the passed 10:01 slot
        // nor RunNow sends, yet both write to the single log file.
        await using Setup setup = await Setup.SignedInAsync(new() { Times = ["10:01"], Targets = ["codex:0"] });
        setup.Time.Now = Start.AddMinutes(2);
        setup.Engine.Tick(CancellationToken.None);
        await setup.Engine.RunNow(CancellationToken.None);

        Assert.Empty(setup.Host.Sent);
        string log = Assert.Single(Directory.GetFiles(setup.Log.Directory));
        int lines = File.ReadAllLines(log).Length;
        Assert.Contains("꺼져 있어", File.ReadAllText(log));

        setup.Options.LoggingEnabled = false;
        // With logging off RunNow still runs, but the line count of the log must not change.
        await setup.Engine.RunNow(CancellationToken.None);
        Assert.Equal(lines, File.ReadAllLines(log).Length);
    }

    [Fact]
    public async Task OnlyWhenIdle_SkipsAnAccountWhoseWindowAlreadyRuns()
    {
        await using Setup setup = await Setup.SignedInAsync(new() { Enabled = true, OnlyWhenIdle = true, Targets = ["codex:0", "claude:0"] });
        // Sending to codex before the round starts its window, so OnlyWhenIdle leaves only claude
        // to send to.
        await new ResetStrategySender().SendAsync(setup.Host.GetTargets()[0], setup.Options, CancellationToken.None);

        await setup.Engine.RunNow(CancellationToken.None);

        Assert.Equal(["claude:0"], setup.Host.Sent);
        // No retry is pending after the round, so the engine needs no wake.
        Assert.False(setup.Engine.IsAwakeNeeded());
    }

    [Fact]
    public async Task VerifyFailure_IsTriedAgainOnATickAfterRetryMinutes()
    {
        await using Setup setup = await Setup.SignedInAsync(new() { Enabled = true, VerifyAfterSend = true, RetryMinutes = 1, Targets = ["codex:0"] });
        // The send is lost: the stand-in's windows start over before the check.
        Action lost = () => TestEnvironment.SetState(setup.Environment.CodexState, "windows", new JsonObject());
        // DelayAsync runs AfterDelay, so the state is wiped between the send and its check, and
        // verification fails.
        setup.Host.AfterDelay = lost;

        await setup.Engine.RunNow(CancellationToken.None);
        setup.Time.Now = Start.AddSeconds(30);
        // Thirty seconds is short of RetryMinutes, so this tick sends nothing, but the pending
        // retry keeps the engine awake.
        setup.Engine.Tick(CancellationToken.None);

        Assert.Single(setup.Host.Sent);
        Assert.True(setup.Engine.IsAwakeNeeded());

        setup.Host.AfterDelay = null;
        // At 61 seconds the one-minute retry is due; with AfterDelay cleared the second send
        // verifies and nothing stays pending.
        setup.Time.Now = Start.AddSeconds(61);
        setup.Engine.Tick(CancellationToken.None);
        await setup.RoundEndedAsync();

        Assert.Equal(["codex:0", "codex:0"], setup.Host.Sent);
        Assert.False(setup.Engine.IsAwakeNeeded());

        // A failed target taken out of the targets is not tried again.
        setup.Host.AfterDelay = lost;
        await setup.Engine.RunNow(CancellationToken.None);
        // The new failure from RunNow is the third send; with Targets cleared, the retry due at
        // 122 seconds must not send a fourth.
        setup.Options.Targets.Clear();
        setup.Time.Now = Start.AddSeconds(122);
        setup.Engine.Tick(CancellationToken.None);
        await setup.RoundEndedAsync();
        Assert.Equal(3, setup.Host.Sent.Count);
    }

    [Fact]
    public async Task Tick_StartsOneRoundWhenASlotPasses()
    {
        await using Setup setup = await Setup.SignedInAsync(new() { Enabled = true, Times = ["10:01"], Targets = ["codex:0"] });
        // At 10:00 the 10:01 slot has not passed, so nothing is sent.
        setup.Engine.Tick(CancellationToken.None);
        Assert.Empty(setup.Host.Sent);

        setup.Time.Now = Start.AddMinutes(2);
        setup.Engine.Tick(CancellationToken.None);
        await setup.RoundEndedAsync();
        // A second tick at the same time must not fire the same slot again.
        setup.Engine.Tick(CancellationToken.None);

        // A time added after it passed, or one that passes while the strategy is off, does not fire.
        setup.Time.Now = Start.AddMinutes(4);
        setup.Engine.Tick(CancellationToken.None);
        // 10:03 is added when the clock already reads 10:04, so it is already past and must not
        // fire.
        setup.Options.Times.Add("10:03");
        setup.Engine.Tick(CancellationToken.None);
        setup.Options.Enabled = false;
        // 10:05 passes at 10:06 while Enabled is false; turning it back on must not replay it.
        setup.Options.Times.Add("10:05");
        setup.Time.Now = Start.AddMinutes(6);
        setup.Engine.Tick(CancellationToken.None);
        setup.Options.Enabled = true;
        setup.Engine.Tick(CancellationToken.None);
        await setup.RoundEndedAsync();

        Assert.Equal(["codex:0"], setup.Host.Sent);
    }

    [Fact]
    public async Task NextSlotAndWake_FollowTheSetTimes()
    {
        await using Setup setup = new(new() { Enabled = true, Times = ["10:05", "bad", "09:00"] });

        // "bad" is skipped; at 10:00 the next slot is 10:05 because 09:00 is already past today.
        Assert.Equal(Start.AddMinutes(5), setup.Engine.NextSlot());
        Assert.False(setup.Engine.IsAwakeNeeded());
        setup.Time.Now = Start.AddMinutes(3.5);
        // 90 seconds before the 10:05 slot the engine wants to stay awake; five minutes before, it
        // does not.
        Assert.True(setup.Engine.IsAwakeNeeded());
        setup.Time.Now = Start.AddMinutes(6);
        // After 10:05 passes, the next slot rolls to 09:00 tomorrow: Start plus one day minus one
        // hour.
        Assert.Equal(Start.AddDays(1).AddHours(-1), setup.Engine.NextSlot());
        Assert.False(setup.Engine.IsAwakeNeeded());
        setup.Options.Enabled = false;
        Assert.Null(setup.Engine.NextSlot());
    }

    /// <summary>
    /// The only clock the engine sees; tests move it by setting Now.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = Start;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>Does what ResetStrategyService does, with a wait that returns at once.</summary>
    private sealed class Host(UsageMonitorService codex, ClaudeUsageService claude) : IResetStrategyHost
    {
        private readonly ResetStrategySender _sender = new();
        public List<string> Sent { get; } = [];
        public Action? AfterDelay { get; set; }
        public IReadOnlyList<ResetStrategyTarget> GetTargets() => [.. codex.GetResetStrategyTargets(), .. claude.GetResetStrategyTargets()];
        /// <summary>
        /// Codex skips its version check and claude is forced, so each verification reads current
        /// state instead of cached data.
        /// </summary>
        public Task RefreshAsync(string agent, CancellationToken cancellationToken) =>
            agent == "codex" ? codex.RefreshAsync(skipCodexVersionCheck: true, cancellationToken) : claude.RefreshAsync(force: true, cancellationToken);
        public AgentUsageFile? ReadUsage() => AgentUsageFileStore.Read();
        public Task<ResetStrategySendResult> SendAsync(ResetStrategyTarget target, ResetStrategyOptions options, CancellationToken cancellationToken)
        {
            // The key is recorded before sending, so tests count every attempt, including failed
            // ones.
            Sent.Add(target.Key);
            return _sender.SendAsync(target, options, cancellationToken);
        }
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            // AfterDelay runs where a real wait would end, letting a test change stub state
            // between send and check.
            AfterDelay?.Invoke();
            return Task.CompletedTask;
        }
    }

    private sealed class Setup : IAsyncDisposable
    {
        /// <summary>
        /// Kept only to be disposed; creating it is what keeps the usage file that Host.ReadUsage
        /// reads current.
        /// </summary>
        private readonly AgentUsageExporter _exporter;

        public Setup(ResetStrategyOptions options)
        {
            Options = options;
            _exporter = new AgentUsageExporter(Codex, Claude, Gemini);
            Host = new Host(Codex, Claude);
            Log = new ResetStrategyLog(() => Options.LoggingEnabled);
            // Options goes in as a getter and the log checks LoggingEnabled through its own
            // lambda, so changing either takes effect at once.
            Engine = new ResetStrategyEngine(() => Options, Host, Log, Time);
        }

        /// <summary>
        /// Property initializers run in order before the constructor body, so the environment
        /// variables are set before any service is created.
        /// </summary>
        public TestEnvironment Environment { get; } = new();
        public UsageMonitorService Codex { get; } = new();
        public ClaudeUsageService Claude { get; } = new();
        private AntigravityUsageService Gemini { get; } = new();
        public ResetStrategyOptions Options { get; }
        public ManualTime Time { get; } = new();
        public Host Host { get; }
        public ResetStrategyLog Log { get; }
        public ResetStrategyEngine Engine { get; }

        public static async Task<Setup> SignedInAsync(ResetStrategyOptions options)
        {
            Setup setup = new(options);
            await setup.Codex.LoginAsync("0");
            await setup.Claude.LoginAsync("0");
            return setup;
        }

        public async Task RoundEndedAsync()
        {
            // Polls every 20 ms for up to 500 tries, about ten seconds, and stops as soon as the
            // engine no longer needs to be awake.
            for (int wait = 0; wait < 500 && Engine.IsAwakeNeeded(); wait++) await Task.Delay(20);
        }

        public async ValueTask DisposeAsync()
        {
            // Services are disposed first; the environment goes last, so its temp folder is
            // deleted and its variables restored only after nothing uses them.
            _exporter.Dispose();
            await Codex.DisposeAsync();
            await Claude.DisposeAsync();
            await Gemini.DisposeAsync();
            Environment.Dispose();
        }
    }
}
