/*
 * Exposes one Codex account's usage record to data binding as status text and, for a primary and a
 * secondary limit window, labels, remaining percentages and reset texts. Update replaces the
 * record and, like Tick, raises one change notification with a null property name so every binding
 * re-reads. Countdowns and the minutes-ago text depend on the current clock, so they only advance
 * when Tick is called.
 */
using System.ComponentModel;
using System.Windows.Input;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.App.ViewModels;

public sealed class CodexAccountViewModel : INotifyPropertyChanged
{
    private CodexAccountUsage _usage;
    public CodexAccountViewModel(CodexAccountUsage usage, Func<Task> login,
        Func<string, Task> remove)
    {
        _usage = usage;
        LoginCommand = new AsyncCommand(login);
        // Id is read when the command executes, so removal follows the latest record.
        RemoveCommand = new AsyncCommand(() => remove(Id));
    }
    public ICommand LoginCommand { get; }
    public ICommand RemoveCommand { get; }
    public bool IsAuthenticationRequired =>
        _usage.Status.State == MonitorConnectionState.UnauthorizedMustReinstall;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id => _usage.Account.Id;
    public string DisplayName => _usage.Account.DisplayName;
    public bool HasSnapshot => _usage.Snapshot is not null;
    public bool IsFailure => _usage.Status.State is not
        (MonitorConnectionState.Success or MonitorConnectionState.Updating);
    public string StatusText
    {
        get
        {
            // Failure means any state other than Success or Updating, and an existing snapshot is
            // still displayed, hence the previous-data marker.
            if (IsFailure)
            {
                return _usage.Snapshot is null ? _usage.Status.Message :
                    _usage.Status.Message + " · 이전 데이터";
            }
            return _usage.Status.State == MonitorConnectionState.Success ?
                $"{Math.Max(0, (int)(DateTimeOffset.UtcNow - _usage.Snapshot!.UpdatedAt).TotalMinutes)}분 전 업데이트"
            : "조회 중…";
        }
    }
    /// <summary>
    /// Without a snapshot or window, labels fall back to fixed five-hour and weekly names and
    /// percentages to 0, while PrimaryText and SecondaryText show a dash instead.
    /// </summary>
    public string PrimaryLabel => _usage.Snapshot?.Primary?.Label ?? "5시간";
    public string SecondaryLabel => _usage.Snapshot?.Secondary?.Label ?? "주간";
    public int PrimaryRemaining => _usage.Snapshot?.Primary?.RemainingPercent ?? 0;
    public int SecondaryRemaining => _usage.Snapshot?.Secondary?.RemainingPercent ?? 0;
    public string PrimaryText => _usage.Snapshot?.Primary is null ? "—" : $"{PrimaryRemaining}%";
    public string SecondaryText => _usage.Snapshot?.Secondary is null ? "—" : $"{SecondaryRemaining}%";
    public string PrimaryReset => Reset(_usage.Snapshot?.Primary?.ResetsAt);
    public string SecondaryReset => Reset(_usage.Snapshot?.Secondary?.ResetsAt);
    public string PrimaryResetDate => Date(_usage.Snapshot?.Primary?.ResetsAt);
    public string SecondaryResetDate => Date(_usage.Snapshot?.Secondary?.ResetsAt);
    public string PrimaryResetSummary => Summary(PrimaryReset, PrimaryResetDate);
    public string SecondaryResetSummary => Summary(SecondaryReset, SecondaryResetDate);
    /// <summary>
    /// The date is appended only when Date produced one, which happens only for a reset still in
    /// the future, so a past or missing reset yields the countdown alone.
    /// </summary>
    private static string Summary(string countdown, string date) =>
        string.IsNullOrEmpty(date) ? countdown : countdown + " · " + date;
    public void Update(CodexAccountUsage usage) { _usage = usage; Tick(); }
    public void Tick() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    private static string Date(DateTimeOffset? time) =>
        time is { } value && time > DateTimeOffset.UtcNow
            ? value.ToLocalTime().ToString("M/d HH:mm") : "";
    private static string Reset(DateTimeOffset? time)
    {
        if (time is null) return "초기화 정보 없음";
        TimeSpan span = time.Value - DateTimeOffset.UtcNow;
        if (span <= TimeSpan.Zero) return "초기화됨";
        // Days and hours are truncated: 1 day 3 hours 20 minutes left reads as 1 day 3 hours.
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}일 {span.Hours}시간 후";
        // Under an hour shows whole minutes with a floor of 1, so 45 seconds left reads as 1
        // minute rather than 0.
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}시간 {span.Minutes}분 후"
            : $"{Math.Max(1, span.Minutes)}분 후";
    }
}
