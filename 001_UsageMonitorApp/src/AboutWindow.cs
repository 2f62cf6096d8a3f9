using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.App.Services;

namespace UsageMonitor.App;

/// 닫기 버튼과 X는 창을 닫지 않고 숨긴다.
public partial class AboutWindow : Window
{
    private readonly ApplicationUpdateService _updateService;
    private readonly Action _shutdown;

    /// <summary>
    /// Holds the update found by a check or passed to ShowAvailableUpdate, and the install handler
    /// acts only on this value.
    /// </summary>
    private AvailableUpdate? _availableUpdate;
    /// <summary>
    /// The async void handlers can be clicked again while they await, so this flag turns repeat
    /// clicks into no-ops. Only SetBusy changes it.
    /// </summary>
    private bool _isBusy;

    public AboutWindow(ApplicationUpdateService updateService, Action shutdown)
    {
        _updateService = updateService;
        _shutdown = shutdown;
        InitializeComponent();

        var assembly = Assembly.GetExecutingAssembly();
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

        ProductText.Text = string.IsNullOrWhiteSpace(product) ? "SS USAGE" : product;
        VersionText.Text = $"버전 {ReadVersion(assembly)}";
        AuthorText.Text = string.IsNullOrWhiteSpace(copyright) ? "jdoe" : copyright;
        CopyrightText.Text = $"© {AuthorText.Text}. All rights reserved.";
    }

    /// SourceRevisionId로 연결 뒤에 붙는 "+abcdef12"는 빼고 보여준다.
    private static string ReadVersion(Assembly assembly)
    {
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // For example, "1.2.3+abcdef12" becomes "1.2.3", and a value without '+' is returned
            // unchanged.
            var separator = informational.IndexOf('+', StringComparison.Ordinal);
            return separator < 0 ? informational : informational[..separator];
        }

        return assembly.GetName().Version?.ToString(3) ?? "알 수 없음";
    }

    public void ShowAvailableUpdate(AvailableUpdate update)
    {
        _availableUpdate = update;
        UpdateStatusText.Text = $"새 버전 {update.Version}이(가) 있습니다.";
        UpdateNotesText.Text = update.Notes;
        UpdateAvailablePanel.Visibility = Visibility.Visible;
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        // Clears the previous result first, so a check that fails or finds nothing leaves nothing
        // for the install handler to use.
        _availableUpdate = null;
        UpdateAvailablePanel.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = "확인하는 중…";

        try
        {
            var update = await _updateService.CheckAsync();
            if (update is null)
            {
                UpdateStatusText.Text = "최신 버전입니다.";
                return;
            }

            ShowAvailableUpdate(update);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            UpdateStatusText.Text = $"확인하지 못했습니다. 잠시 뒤 다시 시도해 주세요.\n{exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_isBusy || _availableUpdate is not { } update)
        {
            return;
        }

        SetBusy(true);
        UpdateStatusText.Text = "내려받는 중…";
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;

        try
        {
            // Progress<T> raises its callback on the context where it was created, here the UI
            // thread, so it can set the bar directly.
            var progress = new Progress<int>(value => UpdateProgress.Value = value);
            var archive = await _updateService.DownloadAsync(update, progress);
            var installer = ApplicationUpdateService.ExtractInstaller(archive, update);

            UpdateStatusText.Text = "설치를 시작합니다. 잠시 뒤 새 버전으로 다시 열립니다.";
            ApplicationUpdateService.LaunchInstaller(installer, update.SilentArguments);

            // Runs only after extraction and launch succeed, because any exception skips it and
            // goes to the catch.
            _shutdown();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = $"내려받거나 설치하지 못했습니다.\n{exception.Message}";
            // Busy is reset only on failure; after a successful launch the buttons stay disabled
            // while the app shuts down.
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        CheckUpdateButton.IsEnabled = !isBusy;
        InstallUpdateButton.IsEnabled = !isBusy;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs) => Hide();

    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        // Cancelling the close keeps the window object alive for later Show calls.
        eventArgs.Cancel = true;
        Hide();
    }

    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        // Called here because the window handle exists only once the source is initialized.
        WindowStyleInterop.HideFromAltTab(this);
    }
}
