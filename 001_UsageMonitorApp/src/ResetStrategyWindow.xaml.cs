/*
 * Edits the ResetStrategy section of a shared AppSettings object through a window of time rows,
 * target checkboxes and option controls. The constructor only stores its collaborators, so
 * controls stay empty until SyncFromSettings copies the stored options into them. SaveButton_Click
 * validates the controls, replaces ResetStrategy with a fresh options object, calls the saved
 * callback and re-syncs the window. Saved target keys that the targets delegate no longer returns
 * are held in _hiddenTargets, so a save keeps them. The run button awaits the runNow delegate, and
 * closing the window only hides it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;
using MessageBox = System.Windows.MessageBox;

namespace UsageMonitor.App;

/// <summary>
/// 설정한 시각에 대상 계정으로 짧은 요청을 보내
/// 다음 사용량 구간을 미리 시작하는 기능의 설정 창.
///
/// 닫기 버튼은 프로세스를 끝내지 않고 숨긴다.
/// 값을 직접 들고 있지 않고 AppSettings 의 ResetStrategy 와만 오간다.
/// </summary>
public partial class ResetStrategyWindow : Window
{
    /// <summary>
    /// Shared with the caller: read in SyncFromSettings and RunNowButton_Click, and its
    /// ResetStrategy is replaced as a whole on save.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Invoked again on every BuildTargets call, so the checkbox list reflects whatever the
    /// delegate returns at sync time.
    /// </summary>
    private readonly Func<IReadOnlyList<ResetStrategyTarget>> _targets;
    private readonly Action _saved;
    private readonly Func<Task> _runNow;
    private readonly string _logDirectory;

    // 지금 고를 수 없어도(연결이 안 돼 있어도) 저장된 선택을 잃지 않도록
    // 체크박스로 만들지 않고 따로 기억해 둔다.
    private readonly List<string> _hiddenTargets = [];

    public ResetStrategyWindow(AppSettings settings,
        Func<IReadOnlyList<ResetStrategyTarget>> targets, Action saved,
        Func<Task> runNow, string logDirectory)
    {
        InitializeComponent();
        _settings = settings;
        _targets = targets;
        _saved = saved;
        _runNow = runNow;
        _logDirectory = logDirectory;
    }

    /// <summary>
    /// 앱 안에서 설정을 바꿨을 때 이 창도 맞추는 자리.
    /// 열려 있을 수 있으니 일부 필드만 따로 받지 않고 통째로 다시 읽는다.
    /// </summary>
    public void SyncFromSettings()
    {
        var strategy = _settings.ResetStrategy;
        EnabledCheck.IsChecked = strategy.Enabled;

        // Clearing first keeps repeated syncs from stacking rows; Take(5) matches the five-row cap
        // enforced by UpdateAddButton and AddTimeButton_Click.
        TimesPanel.Children.Clear();
        // 저장된 값을 읽지 못해도 빈 화면으로 시작하지 않고 글자 그대로 보여 준다.
        foreach (var text in strategy.Times.Take(5))
            AddTimeRow(ResetStrategyOptions.TryParseTime(text, out var time)
                ? time.ToString("HH:mm") : text);

        BuildTargets(strategy);

        WakeCheck.IsChecked = strategy.WakeFromSleep;
        OnlyWhenIdleCheck.IsChecked = strategy.OnlyWhenIdle;
        RetryMinutesBox.Text = strategy.RetryMinutes.ToString();
        VerifyCheck.IsChecked = strategy.VerifyAfterSend;
        ClaudeModelBox.Text = strategy.ClaudeModel;
        CodexModelBox.Text = strategy.CodexModel;
        LoggingCheck.IsChecked = strategy.LoggingEnabled;
        LogPathText.Text = $"저장 위치: {_logDirectory}";
        ShowError(null);
        ShowStatus(null);
        UpdateAddButton();
    }

    private void BuildTargets(ResetStrategyOptions options)
    {
        TargetsPanel.Children.Clear();
        // Cleared so keys kept by an earlier sync do not pile up across syncs.
        _hiddenTargets.Clear();

        var targets = _targets();
        foreach (var target in targets)
        {
            // Only the agent value "codex" gets the Codex label; any other value is labelled
            // Claude.
            var label = $"{(target.Agent == "codex" ? "Codex" : "Claude")} · {target.Account}";
            var check = new CheckBox
            {
                Content = target.Supported ? label :
                    $"{label} (보낼 수 없음: 전용 로그인 폴더 없음)",
                Tag = target.Key,
                IsChecked = options.Targets.Contains(target.Key),
                IsEnabled = target.Supported
            };
            TargetsPanel.Children.Add(check);
        }

        // 화면에 없는 저장된 계정도 사라지지 않게 보이지 않는 채로 붙잡아 둔다.
        _hiddenTargets.AddRange(options.Targets
            .Where(key => targets.All(target => target.Key != key)));

        // This placeholder is a TextBlock, so the OfType<CheckBox> query in save ignores it.
        if (targets.Count == 0)
            TargetsPanel.Children.Add(new TextBlock
            {
                Text = "연결된 계정을 아직 읽지 못했습니다. 잠시 뒤 다시 열어 주세요.",
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 8)
            });
    }

    private void AddTimeRow(string text)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6)
        };
        var box = new TextBox
        {
            Width = 80,
            MaxLength = 5,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            ToolTip = "숫자 4자리(예: 0515)"
        };

        // 한글 IME 조합 상태를 키우지 않고, 보이는 코드와 실제 값이
        // 같은 "10:15" 모양이 아닌 글자가 끼어들 틈을 두지 않는 방식.
        InputMethod.SetIsInputMethodEnabled(box, false);
        // Rejects any typed text containing a non-digit, while the TextChanged handler below
        // reformats text that arrives by other routes, such as the assignment at the end.
        box.PreviewTextInput += (_, e) =>
            e.Handled = !e.Text.All(char.IsAsciiDigit);
        box.PreviewKeyDown += (_, e) =>
            e.Handled = e.Key == Key.Space;
        // Example: typing 1, 0, 1 gives "101", which is rewritten to "10:1"; the next 5 gives
        // "10:15".
        box.TextChanged += (_, _) =>
        {
            var formatted = FormatTimeDigits(box.Text);
            // Setting Text raises TextChanged again; this equality check ends that second pass.
            if (box.Text == formatted) return;
            box.Text = formatted;
            // Rewriting Text moves the caret, so it is put back at the end for continued typing.
            box.CaretIndex = formatted.Length;
        };
        box.Text = text;

        var remove = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8, 0, 0, 0),
            Content = new TextBlock { Text = "삭제" }
        };
        remove.Click += (_, _) =>
        {
            TimesPanel.Children.Remove(row);
            UpdateAddButton();
        };

        row.Children.Add(box);
        row.Children.Add(remove);
        TimesPanel.Children.Add(row);
    }

    /// <summary>숫자 4자리까지만 남기고 앞 두 자리 뒤에 콜론을 붙인다.</summary>
    private static string FormatTimeDigits(string text)
    {
        // Example: "10:15x9" keeps digits "1015" and returns "10:15"; "9" returns "9" unchanged.
        var digits = new string(text.Where(char.IsAsciiDigit).Take(4).ToArray());
        return digits.Length <= 2 ? digits : digits[..2] + ":" + digits[2..];
    }

    private void UpdateAddButton() =>
        AddTimeButton.IsEnabled = TimesPanel.Children.Count < 5;

    private void AddTimeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (TimesPanel.Children.Count >= 5) return;
        AddTimeRow("");
        UpdateAddButton();
        // Focuses the new row's TextBox; the pattern guards against a last child that is not a
        // populated row.
        if (TimesPanel.Children[TimesPanel.Children.Count - 1] is StackPanel { Children.Count: >= 1 } last)
            (last.Children[0] as TextBox)?.Focus();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        var times = new List<string>();
        // Blank rows are skipped, and the first unparsable row aborts the save before anything is
        // written.
        foreach (StackPanel row in TimesPanel.Children.OfType<StackPanel>())
        {
            var text = row.Children.OfType<TextBox>().First().Text.Trim();
            if (text.Length == 0) continue;
            if (!ResetStrategyOptions.TryParseTime(text, out var time))
            {
                ShowError($"'{text}'은 올바른 시각이 아닙니다. 0515처럼 숫자 4자리로 입력하세요.");
                return;
            }
            var normalized = time.ToString("HH:mm");
            // Rows that normalize to the same time are stored once.
            if (!times.Contains(normalized)) times.Add(normalized);
        }

        // Accepts whole minutes from 1 to 60 inclusive.
        if (!int.TryParse(RetryMinutesBox.Text.Trim(), out var retry)
            || retry < 1
            || retry > 60)
        {
            ShowError("다시 확인 시간은 1~60분 사이로 입력하세요.");
            return;
        }

        // Checked visible keys plus the hidden saved keys, with Distinct removing any overlap.
        var targets = TargetsPanel.Children.OfType<CheckBox>()
            .Where(check => check.IsChecked == true && check.Tag is string)
            .Select(check => (string)check.Tag!)
            .Concat(_hiddenTargets)
            .Distinct()
            .ToList();

        var enabled = EnabledCheck.IsChecked == true;
        // Empty times or targets are only rejected when the feature is enabled, so a disabled
        // strategy can be saved empty.
        if (enabled && times.Count == 0)
        {
            ShowError("실행 시각을 하나 이상 입력하세요.");
            return;
        }
        if (enabled && targets.Count == 0)
        {
            ShowError("대상 계정을 하나 이상 선택하세요.");
            return;
        }

        // Zero-padded "HH:mm" strings sort chronologically under ordinal comparison, e.g. "05:15"
        // before "10:00".
        times.Sort(StringComparer.Ordinal);
        _settings.ResetStrategy = new ResetStrategyOptions
        {
            Enabled = enabled,
            Times = times,
            Targets = targets,
            WakeFromSleep = WakeCheck.IsChecked == true,
            OnlyWhenIdle = OnlyWhenIdleCheck.IsChecked == true,
            RetryMinutes = retry,
            VerifyAfterSend = VerifyCheck.IsChecked == true,
            ClaudeModel = ClaudeModelBox.Text.Trim(),
            CodexModel = CodexModelBox.Text.Trim(),
            LoggingEnabled = LoggingCheck.IsChecked == true
        };

        _saved();
        // Re-reads the stored options, so the window shows the sorted, deduplicated times and a
        // rebuilt target list.
        SyncFromSettings(); // 정리된 형태로 화면을 다시 맞춘다
        ShowStatus("저장했습니다.");
    }

    /// <summary>지금 실제로 한 번 실행한다.</summary>
    private async void RunNowButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Checks the saved options, not the current checkboxes, so unsaved selections do not count
        // here.
        if (_settings.ResetStrategy.Targets.Count == 0)
        {
            ShowError("저장된 대상 계정이 없습니다. 먼저 대상을 선택하고 저장하세요.");
            return;
        }

        // Disabled while awaiting so a second click cannot start an overlapping run; the finally
        // block re-enables it.
        RunNowButton.IsEnabled = false;
        ShowError(null);
        ShowStatus("실행 중입니다… 결과는 로그에 기록됩니다.");
        try
        {
            await _runNow();
            ShowStatus("실행을 마쳤습니다. 결과는 로그 폴더에서 확인하세요.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowError("실행하지 못했습니다: " + exception.Message);
        }
        finally
        {
            RunNowButton.IsEnabled = true;
        }
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Ensures the folder exists before asking the shell to open it.
        Directory.CreateDirectory(_logDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = _logDirectory,
            UseShellExecute = true
        })?.Dispose();
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        // An error hides any status text, so both messages are not shown together.
        if (message != null) ShowStatus(null);
    }

    private void ShowStatus(string? message)
    {
        StatusText.Text = message ?? "";
        StatusText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>닫기 버튼: 프로세스를 끝내지 않고 숨긴다.</summary>
    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs) => Hide();

    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        // Cancelling the close keeps this instance and its controls alive so the window can be
        // shown again.
        eventArgs.Cancel = true;
        Hide();
    }

    // Alt+Tab 목록에 이 창의 항목이 따로 생기지 않게 한다.
    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
