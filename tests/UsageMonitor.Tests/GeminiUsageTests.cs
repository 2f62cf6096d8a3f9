/*
 * Runs AntigravityUsageService against the agy stub on PATH in three cases. In the first, a
 * current CLI needs a login before it reports two quotas. In the second, an old CLI version's
 * usage arrives only through the AntigravityBridge program. In the third, PATH holds no CLI at
 * all. Each test builds its own TestEnvironment, so state files and PATH start fresh every time.
 */
using System.Diagnostics;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class GeminiUsageTests
{
    [Fact]
    public async Task Refresh_OnANewCli_ReadsBothQuotasOrAsksForLogin()
    {
        using TestEnvironment environment = new();
        await using AntigravityUsageService service = new();
        await service.RefreshAsync();
        Assert.Equal(MonitorConnectionState.LoginRequired, service.Status.State);

        await service.LoginAsync();

        Assert.Equal(MonitorConnectionState.Success, service.Status.State);
        Assert.Equal("antigravity-cli@example.com", service.AccountName);
        Assert.Equal(("Gemini 3 Pro", 100), (service.Snapshot!.Primary!.Label, service.Snapshot.Primary.RemainingPercent));
        Assert.Equal("Gemini 3 Flash", service.Snapshot.Secondary!.Label);
    }

    [Fact]
    public async Task Refresh_OnAnOldCli_ReadsWhatTheStatusLineBridgeStored()
    {
        using TestEnvironment environment = new();
        // Writing an older version into the stub's state file makes the service report
        // StatusBridgeRequired instead of reading quotas from the CLI.
        TestEnvironment.SetState(environment.AgyState, "version", "1.1.10");
        await using AntigravityUsageService service = new();
        await service.RefreshAsync();
        Assert.Equal(MonitorConnectionState.StatusBridgeRequired, service.Status.State);

        string bridge = Path.Combine(AppContext.BaseDirectory, "UsageMonitor.AntigravityBridge.dll");
        using Process process = Process.Start(new ProcessStartInfo("dotnet", [bridge]) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        await process.StandardInput.WriteAsync("""
            {"model":"gemini","quotas":[{"label":"Gemini 3 Pro","remainingPercent":42,"resetsAt":"2026-12-13T20:00:00Z"},
                                        {"label":"Gemini 3 Flash","remainingPercent":7,"resetsAt":null}]}
            """);
        process.StandardInput.Close();
        string printed = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Exit code 0 with nothing printed means the bridge stored the quotas quietly, and the
        // next refresh must pick them up from there.
        Assert.Equal((0, ""), (process.ExitCode, printed));

        await service.RefreshAsync();

        Assert.Equal(MonitorConnectionState.Success, service.Status.State);
        // The first quota becomes Primary and the second Secondary; the null resetsAt of the
        // second is not asserted.
        Assert.Equal(("Gemini 3 Pro", 42, DateTimeOffset.Parse("2026-12-13T20:00:00Z")),
            (service.Snapshot!.Primary!.Label, service.Snapshot.Primary.RemainingPercent, service.Snapshot.Primary.ResetsAt));
        Assert.Equal(7, service.Snapshot.Secondary!.RemainingPercent);
        // UpdatedAt is expected to be set when the refresh reads the stored data, within the last
        // minute.
        Assert.InRange(service.Snapshot.UpdatedAt, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Refresh_WithoutAgy_IsCliNotFound()
    {
        using TestEnvironment environment = new(withStubs: false);
        await using AntigravityUsageService service = new();

        await service.RefreshAsync();

        Assert.Equal(MonitorConnectionState.CliNotFound, service.Status.State);
    }
}
