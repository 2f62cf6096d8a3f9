/*
 * Walks the user through an application update. The owner calls one of the Show methods to put the
 * window into a checking, up-to-date, available or error state. The install button then downloads
 * the update, extracts and launches its installer, and calls the shutdown callback.
 * _availableUpdate holds an update only while the available state is shown, and _isBusy blocks
 * repeat installs and hiding while the download runs.
 */
using System.ComponentModel;
using System.Windows;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.App.Services;

namespace UsageMonitor.App;

/// <summary>애플리케이션 업데이트 확인과 설치를 수동으로 진행하는 창입니다.</summary>
public partial class UpdateWindow : Window
{
    private readonly ApplicationUpdateService _updateService;
    private readonly Action _shutdown;
    /// <summary>
    /// Set only by ShowAvailableUpdate and cleared by every other state, so Install has something
    /// to act on only right after an update was offered.
    /// </summary>
    private AvailableUpdate? _availableUpdate;
    private bool _isBusy;

    public UpdateWindow(ApplicationUpdateService updateService, Action shutdown)
    {
        _updateService = updateService;
        _shutdown = shutdown;
        InitializeComponent();
    }

    public void ShowChecking()
    {
        _availableUpdate = null;
        HeadlineText.Text = "업데이트를 확인하고 있습니다.";
        DescriptionText.Text = "새 안정 버전이 있는지 확인하는 중입니다.";
        VersionPanel.Visibility = Visibility.Collapsed;
        SetProgress(indeterminate: true, 0, "확인 중");
        ShowButtons(confirm: false, install: false);
    }

    public void ShowLatest()
    {
        _availableUpdate = null;
        HeadlineText.Text = "현재 최신 버전입니다.";
        DescriptionText.Text = "설치된 SS USAGE가 최신 안정 버전입니다.";
        VersionPanel.Visibility = Visibility.Collapsed;
        SetProgress(indeterminate: false, 100, "최신 상태");
        ShowButtons(confirm: true, install: false);
    }

    /// <summary>
    /// When the update has no notes, a default description is shown instead of the release notes.
    /// </summary>
    public void ShowAvailableUpdate(AvailableUpdate update)
    {
        _availableUpdate = update;
        HeadlineText.Text = "새 업데이트를 사용할 수 있습니다.";
        DescriptionText.Text = string.IsNullOrWhiteSpace(update.Notes)
            ? "백그라운드에서 내려받은 뒤 자동으로 설치하고 다시 실행합니다."
            : update.Notes;
        VersionText.Text = "버전 " + update.Version;
        VersionPanel.Visibility = Visibility.Visible;
        SetProgress(indeterminate: false, 0, "설치 준비됨");
        ShowButtons(confirm: false, install: true);
    }

    public void ShowError(string message)
    {
        _availableUpdate = null;
        HeadlineText.Text = "업데이트를 확인하지 못했습니다.";
        DescriptionText.Text = "잠시 뒤 다시 시도해 주세요.\n" + message;
        VersionPanel.Visibility = Visibility.Collapsed;
        SetProgress(indeterminate: false, 0, "확인 실패");
        ShowButtons(confirm: true, install: false);
    }

    /// <summary>
    /// Returns at once while an install is already running or when no update is on offer.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_isBusy || _availableUpdate is not { } update)
        {
            return;
        }

        SetBusy(true);
        HeadlineText.Text = "업데이트를 내려받고 있습니다.";
        DescriptionText.Text = "다른 작업을 계속하셔도 됩니다. 완료되면 자동으로 새 버전을 실행합니다.";
        SetProgress(indeterminate: false, 0, "0%");

        try
        {
            // The Progress is created on the UI thread, so its callback runs there and can touch
            // controls directly.
            var progress = new Progress<int>(value =>
            {
                UpdateProgress.Value = value;
                ProgressText.Text = value + "%";
            });
            var zipPath = await _updateService.DownloadAsync(update, progress);
            HeadlineText.Text = "업데이트를 설치하고 있습니다.";
            DescriptionText.Text = "SS USAGE를 잠시 종료한 뒤 새 버전으로 다시 실행합니다.";
            ProgressText.Text = "설치 중";
            // Extraction and launch happen only after the download finishes. Shutdown is called
            // only when both succeed, which leaves the launched installer to replace the running
            // app.
            var installerPath = ApplicationUpdateService.ExtractInstaller(zipPath, update);
            ApplicationUpdateService.LaunchInstaller(installerPath, update.SilentArguments);
            _shutdown();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            SetBusy(false);
            ShowError(ex.Message);
        }
    }

    private void SetProgress(bool indeterminate, int value, string text)
    {
        UpdateProgress.IsIndeterminate = indeterminate;
        UpdateProgress.Value = value;
        ProgressText.Text = text;
    }

    private void ShowButtons(bool confirm, bool install)
    {
        ConfirmButton.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        // The Later button appears only together with Install.
        LaterButton.Visibility = install ? Visibility.Visible : Visibility.Collapsed;
        InstallButton.Visibility = install ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// While busy, every action button is disabled and hidden. The next Show call decides which
    /// buttons return.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        CloseButton.IsEnabled = !busy;
        LaterButton.IsEnabled = !busy;
        InstallButton.IsEnabled = !busy;
        ShowButtons(confirm: false, install: false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!_isBusy)
        {
            Hide();
        }
    }

    /// <summary>
    /// Closing is always cancelled so the instance can be reused. While a download is running the
    /// window also stays visible.
    /// </summary>
    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        eventArgs.Cancel = true;
        if (!_isBusy)
        {
            Hide();
        }
    }

    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
