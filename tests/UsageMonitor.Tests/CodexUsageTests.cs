/*
 * Drives UsageMonitorService against the stub codex in TestEnvironment. The tests cover reading
 * both windows after a warm-up, the signed-out and expired states, a missing CLI alongside an
 * extra account folder, and adding and removing an account with its own folder. Most tests log in
 * account "0" first and then read it back through RefreshAsync.
 */
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class CodexUsageTests
{
    [Fact]
    public async Task Refresh_AfterAWarmUp_ShowsEachWindowWithItsResetTime()
    {
        using TestEnvironment environment = new();
        await using UsageMonitorService service = new();
        await service.LoginAsync("0");
        // One logged-in account yields exactly one warm-up target.
        ResetStrategyTarget target = Assert.Single(service.GetResetStrategyTargets());
        DateTimeOffset sentAt = DateTimeOffset.UtcNow;
        Assert.True((await new ResetStrategySender().SendAsync(target, new ResetStrategyOptions(), CancellationToken.None)).Succeeded);

        await service.RefreshAsync();

        CodexAccountUsage usage = Assert.Single(service.Accounts);
        Assert.Equal(MonitorConnectionState.Success, service.Status.State);
        Assert.Equal(".codex@example.com", usage.Account.DisplayName);
        // The labels are ReadWindow's for 300 and 10080 minutes, and 99 is 100 minus one percent
        // used.
        Assert.Equal(("5시간", 99), (usage.Snapshot!.Primary!.Label, usage.Snapshot.Primary.RemainingPercent));
        Assert.Equal(("주간", 99), (usage.Snapshot.Secondary!.Label, usage.Snapshot.Secondary.RemainingPercent));
        // Two seconds early is allowed because resetsAt arrives in whole Unix seconds.
        Assert.InRange(usage.Snapshot.Primary.ResetsAt!.Value, sentAt.AddHours(5).AddSeconds(-2), sentAt.AddHours(5).AddSeconds(10));
        Assert.InRange(usage.Snapshot.Secondary.ResetsAt!.Value, sentAt.AddDays(7).AddSeconds(-2), sentAt.AddDays(7).AddSeconds(10));
    }

    [Fact]
    public async Task Refresh_SignedOutOrExpired_AsksForTheRightLogin()
    {
        using TestEnvironment environment = new();
        await using UsageMonitorService service = new();
        await service.RefreshAsync();
        Assert.Equal(MonitorConnectionState.LoginRequired, service.Status.State);

        await service.LoginAsync("0");
        // Marks the stub's state as expired; the refresh below is expected to end in
        // UnauthorizedMustReinstall.
        TestEnvironment.SetState(environment.CodexState, "expired", true);
        await service.RefreshAsync();

        CodexAccountUsage usage = Assert.Single(service.Accounts);
        Assert.Equal(MonitorConnectionState.UnauthorizedMustReinstall, usage.Status.State);
        // The last good reading stays for the row to show as earlier data.
        Assert.NotNull(usage.Snapshot);

        // Expired before the program started: the account is still named by the e-mail read before the 401.
        await using UsageMonitorService restarted = new();
        await restarted.RefreshAsync();
        CodexAccountUsage expiredAtStart = Assert.Single(restarted.Accounts);
        Assert.Equal(MonitorConnectionState.UnauthorizedMustReinstall, expiredAtStart.Status.State);
        Assert.EndsWith("@example.com", expiredAtStart.Account.DisplayName);
    }

    [Fact]
    public async Task Refresh_WithoutCodexOnPath_MarksEveryAccountNotFound()
    {
        using TestEnvironment environment = new(withStubs: false);
        // An extra home folder numbered 1 is expected to appear as a second account even though no
        // CLI exists.
        Directory.CreateDirectory(Path.Combine(AppPaths.DataDirectory, "codex", "1"));
        await using UsageMonitorService service = new();

        await service.RefreshAsync();

        Assert.Equal(["0", "1"], service.Accounts.Select(usage => usage.Account.Id));
        Assert.All(service.Accounts, usage => Assert.Equal(MonitorConnectionState.CliNotFound, usage.Status.State));
    }

    [Fact]
    public async Task AddAndRemoveAccount_CreateLogInAndDeleteItsOwnFolder()
    {
        using TestEnvironment environment = new();
        await using UsageMonitorService service = new();
        int changes = 0;
        // Counts Changed events so the test can tell the add was announced.
        service.Changed += (_, _) => changes++;

        await service.AddAccountAsync();

        string home = Path.Combine(AppPaths.DataDirectory, "codex", "1");
        CodexAccountUsage added = service.Accounts[1];
        Assert.Equal(("1", "1@example.com", MonitorConnectionState.Success), (added.Account.Id, added.Account.DisplayName, added.Status.State));
        // Adding an account leaves account 0 signed out.
        Assert.Equal(MonitorConnectionState.LoginRequired, service.Accounts[0].Status.State);
        // The new account gets a supported target keyed codex:1 that points at its own home.
        Assert.Contains(service.GetResetStrategyTargets(), target => target is { Key: "codex:1", Supported: true } && target.Home == home);
        Assert.True(changes > 0);

        await service.RemoveAccountAsync("1");
        // Account 0 is expected to remain after its removal is asked for, as the final check
        // shows.
        await service.RemoveAccountAsync("0");

        // Removing account 1 deletes its home folder.
        Assert.False(Directory.Exists(home));
        Assert.Equal("0", Assert.Single(service.Accounts).Account.Id);
    }
}
