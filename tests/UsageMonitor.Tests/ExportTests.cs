/*
 * Checks that AgentUsageExporter, built over the three usage services, writes a usage file that
 * lists every account and picks one to use, and that reading a missing or broken file gives null.
 * The first test logs codex and claude in as account 0, spends some quota on each through
 * ResetStrategySender, and refreshes both. It then reads the file back through
 * AgentUsageFileStore. Gemini is never logged in or refreshed.
 */
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class ExportTests
{
    [Fact]
    public async Task Export_AfterRefreshes_HoldsEveryAccountAndChoosesTheBestUsable()
    {
        using TestEnvironment environment = new();
        // An empty folder for codex account 1 adds a second account that is not signed in; the
        // file must list it as LoginRequired with no percent.
        Directory.CreateDirectory(Path.Combine(AppPaths.DataDirectory, "codex", "1"));
        await using UsageMonitorService codex = new();
        await using ClaudeUsageService claude = new();
        await using AntigravityUsageService gemini = new();
        using AgentUsageExporter exporter = new(codex, claude, gemini);
        await codex.LoginAsync("0");
        await claude.LoginAsync("0");
        ResetStrategySender sender = new();
        // One send to codex and two to claude leave 99 and 98 percent in the assertions below, so
        // codex has more room and is expected as the choice.
        await sender.SendAsync(codex.GetResetStrategyTargets()[0], new ResetStrategyOptions(), CancellationToken.None);
        await sender.SendAsync(claude.GetResetStrategyTargets()[0], new ResetStrategyOptions(), CancellationToken.None);
        await sender.SendAsync(claude.GetResetStrategyTargets()[0], new ResetStrategyOptions(), CancellationToken.None);
        await codex.RefreshAsync();
        await claude.RefreshAsync(force: true);

        AgentUsageFile file = AgentUsageFileStore.Read()!;

        // Expected order is each codex account by id, then claude, then gemini.
        Assert.Equal(["codex:0", "codex:1", "claude:0", "gemini:0"], file.Agents.Select(standing => standing.Agent + ":" + standing.AccountId));
        AgentStanding codexStanding = file.Agents[0];
        Assert.Equal((".codex@example.com", "Success", 99, "5시간", true, true),
            (codexStanding.Account, codexStanding.State, codexStanding.RemainingPercent, codexStanding.LimitingWindow, codexStanding.Fresh, codexStanding.Usable));
        Assert.Equal(["5시간", "주간"], codexStanding.Windows.Select(window => window.Label));
        Assert.Equal(codexStanding.Windows[0].ResetsAt, codexStanding.ResetsAt);
        AgentStanding signedOut = file.Agents[1];
        Assert.Equal(("LoginRequired", null, false), (signedOut.State, signedOut.RemainingPercent, signedOut.Usable));
        Assert.Equal((98, true), (file.Agents[2].RemainingPercent, file.Agents[2].Usable));
        // Gemini was never refreshed, so it stays Updating, neither fresh nor usable.
        Assert.Equal(("Updating", false, false), (file.Agents[3].State, file.Agents[3].Fresh, file.Agents[3].Usable));
        Assert.Equal(new AgentChoice("codex", "0", ".codex@example.com"), file.Choice);
    }

    [Fact]
    public void Read_MissingOrCorruptFile_GivesNull()
    {
        using TestEnvironment environment = new();
        Assert.Null(AgentUsageFileStore.Read());

        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(AgentUsageFileStore.FilePath, "[1,");

        Assert.Null(AgentUsageFileStore.Read());
    }
}
