/*
 * Maps the target's agent to CLI arguments and to the variable that points the CLI at the
 * account's home, finds the CLI, and runs it under a three-minute timeout. An unknown agent, a
 * missing CLI and a timeout each come back as a result with exit code -1 instead of an exception.
 * Other exceptions, cancellation among them, leave the method.
 */
using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>Sends the fixed one-word warm-up through the agent's CLI, as the account's own login.</summary>
public sealed class ResetStrategySender
{
    private const string Prompt = "hi";
    private const int MaximumSummaryLength = 200;
    private static readonly TimeSpan SendTimeout = TimeSpan.FromMinutes(3);

    public async Task<ResetStrategySendResult> SendAsync(ResetStrategyTarget target, ResetStrategyOptions options, CancellationToken cancellationToken)
    {
        (string Variable, string[] Arguments)? command = target.Agent switch
        {
            "codex" => ("CODEX_HOME", ["exec", "--skip-git-repo-check", "-m", options.CodexModel, Prompt]),
            "claude" => ("CLAUDE_CONFIG_DIR", ["-p", Prompt, "--model", options.ClaudeModel]),
            _ => null,
        };
        if (command is not { } known)
            return new ResetStrategySendResult(-1, TimeSpan.Zero, $"알 수 없는 에이전트: {target.Agent}");
        if (AgentProcess.Find(target.Agent) is not { } path)
            return new ResetStrategySendResult(-1, TimeSpan.Zero, $"{target.Agent} CLI를 찾을 수 없습니다.");
        try
        {
            (int exitCode, string output, TimeSpan elapsed) = await AgentProcess.RunAsync(
                path, known.Arguments, AgentProcess.HomeEnvironment(known.Variable, target.AccountId, target.Home),
                SendTimeout, cancellationToken).ConfigureAwait(false);
            // Keeps the last non-blank line: output "a\n  b  \n\n" gives "b", and empty output
            // gives an empty summary.
            string summary = output.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0) ?? "";
            return new ResetStrategySendResult(exitCode, elapsed, summary.Length > MaximumSummaryLength ? summary[..MaximumSummaryLength] : summary);
        }
        catch (TimeoutException exception)
        {
            // The elapsed time is reported as the whole timeout.
            return new ResetStrategySendResult(-1, SendTimeout, exception.Message);
        }
    }
}
