namespace UsageMonitor.Core.Services;

public enum MonitorConnectionState
{
    Updating,
    Success,
    CliNotFound,
    ClaudeCliNotFound,
    LoginRequired,
    UnauthorizedMustReinstall,
    StatusBridgeRequired,
    Error,
}

/// <summary>Message is the Korean text shown to the user for the state.</summary>
public sealed record MonitorStatus(MonitorConnectionState State, string Message);
