using System.Runtime.InteropServices;

namespace UsageMonitor.App.Infrastructure;

/// <summary>Asks Windows not to sleep while a scheduled warm-up is near or running.</summary>
internal static class SleepBlocker
{
    private const uint EsContinuous = 0x8000_0000;
    private const uint EsSystemRequired = 0x0000_0001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>True when Windows took the request; ES_CONTINUOUS alone releases it.</summary>
    public static bool Set(bool keepAwake) =>
        SetThreadExecutionState(keepAwake ? EsContinuous | EsSystemRequired : EsContinuous) != 0;
}
