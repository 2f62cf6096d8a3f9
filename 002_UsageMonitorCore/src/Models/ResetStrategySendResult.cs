/*
 * Outcome of one send; Succeeded holds only when ExitCode is zero.
 */
namespace UsageMonitor.Core.Models;

public sealed record ResetStrategySendResult(int ExitCode, TimeSpan Elapsed, string Summary)
{
    public bool Succeeded => ExitCode == 0;
}
