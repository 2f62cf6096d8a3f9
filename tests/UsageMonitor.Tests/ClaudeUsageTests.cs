/*
 * Drives ClaudeUsageService against the stub CLI set up by TestEnvironment. Each test makes a
 * login, sends a warm-up through ResetStrategySender, then refreshes and checks the readings,
 * states and reset times. The last test checks the text ClaudeResetDisplay makes from a reset
 * time.
 */
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class ClaudeUsageTests
{
    [Fact]
    public async Task Refresh_AfterAWarmUp_ReadsBothWindowsAndTheirResetTimes()
    {
        using TestEnvironment environment = new();
        await using ClaudeUsageService service = new();
        await service.LoginAsync("0");
        DateTimeOffset sentAt = DateTimeOffset.UtcNow;
        // The warm-up must succeed so both windows have started before the refresh reads them.
        Assert.True((await new ResetStrategySender().SendAsync(service.GetResetStrategyTargets()[0], new ResetStrategyOptions(), CancellationToken.None)).Succeeded);

        // Forced, because an unforced refresh within a minute is skipped, as the third test shows.
        await service.RefreshAsync(force: true);

        ClaudeAccountUsage usage = Assert.Single(service.Accounts);
        Assert.Equal((MonitorConnectionState.Success, ".claude@example.com"), (usage.Status.State, usage.Account.DisplayName));
        // One warm-up is expected to use one percent of each window.
        Assert.Equal(99, usage.Snapshot!.Session!.RemainingPercent);
        Assert.Equal(99, usage.Snapshot.Week!.RemainingPercent);
        // The text gives minutes only.
        Assert.InRange(usage.Snapshot.Session.ResetsAt!.Value, sentAt.AddHours(5).AddMinutes(-1), sentAt.AddHours(5).AddSeconds(10));
        Assert.InRange(usage.Snapshot.Week.ResetsAt!.Value, sentAt.AddDays(7).AddMinutes(-1), sentAt.AddDays(7).AddSeconds(10));
    }

    [Fact]
    public async Task Refresh_SignedOutExpiredOrMissing_GivesItsState()
    {
        using (TestEnvironment environment = new())
        {
            await using ClaudeUsageService service = new();
            await service.RefreshAsync();
            Assert.Equal(MonitorConnectionState.LoginRequired, service.Status.State);

            await service.LoginAsync("0");
            // Marks the stub's state as expired; the forced refresh is then expected to ask for
            // the login to be redone.
            TestEnvironment.SetState(environment.ClaudeState, "expired", true);
            await service.RefreshAsync(force: true);
            Assert.Equal(MonitorConnectionState.UnauthorizedMustReinstall, service.Status.State);
        }
        // Without the stubs no Claude CLI can be found, so the state is the Claude-specific
        // not-found one.
        using (new TestEnvironment(withStubs: false))
        {
            await using ClaudeUsageService service = new();
            await service.RefreshAsync();
            Assert.Equal(MonitorConnectionState.ClaudeCliNotFound, service.Status.State);
        }
    }

    [Fact]
    public async Task Refresh_WithinAMinute_IsSkippedUnlessForced()
    {
        using TestEnvironment environment = new();
        await using ClaudeUsageService service = new();
        await service.LoginAsync("0");
        await new ResetStrategySender().SendAsync(service.GetResetStrategyTargets()[0], new ResetStrategyOptions(), CancellationToken.None);

        // Unforced and within a minute, so the reading from before the warm-up, 100, is expected
        // to stay.
        await service.RefreshAsync();
        Assert.Equal(100, service.Accounts[0].Snapshot!.Session!.RemainingPercent);

        await service.RefreshAsync(force: true);
        Assert.Equal(99, service.Accounts[0].Snapshot!.Session!.RemainingPercent);
    }

    [Fact]
    public void ResetDisplay_CountsDownAndNamesTheLocalTime()
    {
        // Fixed UTC now; Local renders the expected suffix in the machine's zone, so the test
        // holds in any zone.
        DateTimeOffset now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        string Local(DateTimeOffset time) => " · " + time.ToLocalTime().ToString("M/d HH:mm");

        Assert.Equal("초기화 정보 없음", ClaudeResetDisplay.Format(null, now));
        Assert.Equal("초기화 정보 없음", ClaudeResetDisplay.Format(new ClaudeUsageWindow(50, null), now));
        Assert.Equal("초기화됨", ClaudeResetDisplay.Format(new ClaudeUsageWindow(50, now), now));
        DateTimeOffset days = now.AddHours(27).AddMinutes(20);
        // 27 hours 20 minutes shows days and hours only; the minutes are dropped.
        Assert.Equal("1일 3시간 후" + Local(days), ClaudeResetDisplay.Format(new ClaudeUsageWindow(50, days), now));
        DateTimeOffset hours = now.AddMinutes(125);
        Assert.Equal("2시간 5분 후" + Local(hours), ClaudeResetDisplay.Format(new ClaudeUsageWindow(50, hours), now));
        DateTimeOffset seconds = now.AddSeconds(20);
        // 20 seconds is expected to show as one minute, so part of a minute counts up.
        Assert.Equal("1분 후" + Local(seconds), ClaudeResetDisplay.Format(new ClaudeUsageWindow(50, seconds), now));
    }
}
