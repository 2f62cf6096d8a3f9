/*
 * Wraps one Claude account's usage record for data binding. Update swaps the record and, like
 * Tick, raises one change notification with a null property name, which binding treats as every
 * property changed. The time-relative texts only advance when Tick is called.
 */
using System.ComponentModel;
using System.Windows.Input;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.App.ViewModels;

public sealed class ClaudeAccountViewModel : INotifyPropertyChanged
{
    private ClaudeAccountUsage _usage;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ClaudeAccountViewModel(
        ClaudeAccountUsage usage, Func<Task> login,
        Func<string, Task> remove)
    {
        _usage = usage;
        LoginCommand = new AsyncCommand(login);
        // The lambda reads Id when the command runs, so removal targets the account of the latest
        // record passed to Update.
        RemoveCommand = new AsyncCommand(() => remove(Id));
    }

    public ICommand LoginCommand { get; }
    public ICommand RemoveCommand { get; }
    public string Id => _usage.Account.Id;
    public string DisplayName => _usage.Account.DisplayName;
    public bool IsAuthenticationRequired =>
        _usage.Status.State == MonitorConnectionState.UnauthorizedMustReinstall;
    private bool IsFailure => _usage.Status.State is not
        (MonitorConnectionState.Success or MonitorConnectionState.Updating);
    public string StatusText
    {
        get
        {
            // Any state other than Success or Updating counts as failure, and an older snapshot's
            // data is still shown, so the message is marked as previous data.
            if (IsFailure)
            {
                return _usage.Snapshot is null ? _usage.Status.Message :
                    _usage.Status.Message + " · 이전 데이터";
            }
            // Minutes are truncated and clamped at zero: a snapshot updated 90 seconds ago gives
            // 1, and one stamped in the future gives 0.
            return _usage.Status.State == MonitorConnectionState.Success
                && _usage.Snapshot is not null
                ? $"{Math.Max(0, (int)(DateTimeOffset.UtcNow - _usage.Snapshot.UpdatedAt).TotalMinutes)}분 전 업데이트"
            : "조회 중…";
        }
    }
    public bool HasSession => _usage.Snapshot?.Session is not null;
    public bool HasWeek => _usage.Snapshot?.Week is not null;
    /// <summary>
    /// A missing snapshot or window reads as 0 percent, and HasSession and HasWeek tell that apart
    /// from a real zero.
    /// </summary>
    public int SessionRemaining => _usage.Snapshot?.Session?.RemainingPercent ?? 0;
    public int WeekRemaining => _usage.Snapshot?.Week?.RemainingPercent ?? 0;
    public string SessionResetText => Reset(_usage.Snapshot?.Session);
    public string WeekResetText => Reset(_usage.Snapshot?.Week);
    public void Update(ClaudeAccountUsage usage) { _usage = usage; Tick(); }
    public void Tick() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    private static string Reset(ClaudeUsageWindow? window) =>
        ClaudeResetDisplay.Format(
            window,
            DateTimeOffset.UtcNow);
}
