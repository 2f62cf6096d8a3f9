/*
 * Hosts the tray application's lifetime: a single-instance check, then loading settings, building
 * the usage services, the shared view model and the windows, and starting monitoring, reset
 * scheduling and an optional update check. One AppSettings instance is shared by this class, the
 * settings window and the reset strategy window. Widget geometry is stored in separate slots for
 * mini and full mode, chosen by UseMiniWidget. Nearly every state change ends in SaveSettings.
 * Shutdown goes through ExitApplication and then OnExit, which disposes the services.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.App.Services;
using UsageMonitor.App.ViewModels;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.App;

/// <summary>Owns process lifecycle, tray/widget/popover presentation, settings, and updates.</summary>
public partial class App : System.Windows.Application
{
    private SingleInstanceCoordinator? _singleInstance;
    private UsageMonitorService? _monitorService;
    private ClaudeUsageService? _claudeUsageService;
    private AntigravityUsageService? _antigravityUsageService;
    private AgentUsageExporter? _agentUsageExporter;
    private ResetStrategyService? _resetStrategyService;
    private ResetStrategyWindow? _resetStrategyWindow;
    private MainViewModel? _viewModel;
    private MainWindow? _widgetWindow;
    private PopoverWindow? _popoverWindow;
    private TrayIconService? _trayIcon;
    private SettingsStore? _settingsStore;
    private AppSettings? _settings;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _aboutWindow;
    private UpdateWindow? _updateWindow;
    private ApplicationUpdateService? _applicationUpdateService;
    /// <summary>
    /// Interlocked flag, 1 while an update check is running and 0 otherwise, so only one check runs
    /// at a time.
    /// </summary>
    private int _updateCheckRunning;

    protected override void OnStartup(StartupEventArgs eventArgs)
    {
        base.OnStartup(eventArgs);
        // "--wake" starts the app quietly: the primary instance is not brought forward and the
        // reset strategy service is told it started minimized.
        bool startMinimized = eventArgs.Args.Contains("--wake", StringComparer.OrdinalIgnoreCase);
        // BeginInvoke queues ShowWidget on the UI thread, so the coordinator can call this
        // callback from any thread.
        _singleInstance = new SingleInstanceCoordinator(() => Dispatcher.BeginInvoke(ShowWidget), bringPrimaryForward: !startMinimized);
        // A secondary instance shuts down before any settings or services exist; its fields stay
        // null, so the null-conditional calls in OnExit skip them.
        if (!_singleInstance.IsPrimary)
        {
            Shutdown();
            return;
        }

        _settingsStore = new SettingsStore();
        _settings = _settingsStore.Load();
        _applicationUpdateService = new ApplicationUpdateService();
        _monitorService = new UsageMonitorService();
        _claudeUsageService = new ClaudeUsageService();
        _antigravityUsageService = new AntigravityUsageService();
        _agentUsageExporter = new AgentUsageExporter(_monitorService, _claudeUsageService, _antigravityUsageService);
        _viewModel = new MainViewModel(_monitorService, _claudeUsageService, _antigravityUsageService, Dispatcher);
        // Provider visibility and colours are pushed into the view model before any window binds
        // to it.
        ApplyProviderPreferences();

        _widgetWindow = new MainWindow(
            _viewModel,
            (left, top) => SaveWidgetPosition(left, top),
            (width, height) => SaveWidgetSize(width, height),
            HideWidget,
            SetPinned,
            () => _trayIcon?.ShowSizeMenuAtCursor());
        // Mini mode is set before size and position are restored, so the saved geometry for that
        // mode is applied to the matching layout.
        _widgetWindow.SetMiniMode(_settings.UseMiniWidget);
        RestoreWidgetSize(_widgetWindow, _settings);
        _widgetWindow.SetPinned(_settings.IsPinned);
        RestoreWidgetPosition(_widgetWindow, _settings);

        _popoverWindow = new PopoverWindow(_viewModel);
        _settingsWindow = new SettingsWindow(_settings, SaveProviderPreferences, ShowGeminiHelp, NotifyUnavailableProvider, () => CheckForUpdatesAsync(manual: true));
        _trayIcon = new TrayIconService(
            _viewModel, ShowWidget, ShowWidget, HideWidget, SetMiniWidget, ShowSettings, ShowResetStrategy, ShowAbout,
            _viewModel.RefreshCommand, ExitApplication);
        _trayIcon.SetWidgetVisible(_settings.WidgetVisible);
        _trayIcon.SetMiniWidget(_settings.UseMiniWidget);
        if (_settings.WidgetVisible)
        {
            _widgetWindow.EnsureVisibleOnScreen();
            _widgetWindow.Show();
        }

        // The lambda reads _settings.ResetStrategy on every call, so the service sees later edits
        // without being rebuilt.
        _resetStrategyService = new ResetStrategyService(() => _settings.ResetStrategy, _monitorService, _claudeUsageService, Dispatcher);
        _resetStrategyWindow = new ResetStrategyWindow(
            _settings,
            _resetStrategyService.GetTargets,
            SaveResetStrategy,
            _resetStrategyService.RunNowAsync,
            _resetStrategyService.Log.Directory);

        // Fire-and-forget: StartMonitorAsync catches its own failures, so nothing is left
        // unobserved.
        _ = StartMonitorAsync();
        _resetStrategyService.Start(startMinimized);
        if (_settings.CheckForUpdatesOnStartup)
        {
            _ = CheckForUpdatesAsync(manual: false);
        }
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // A second call while a check is running returns at once, even a manual one, and shows
        // nothing.
        if (_applicationUpdateService is null || Interlocked.Exchange(ref _updateCheckRunning, 1) != 0) return;
        try
        {
            if (manual) ShowUpdateWindow().ShowChecking();
            AvailableUpdate? update = await _applicationUpdateService.CheckAsync();
            if (update is null)
            {
                if (manual) ShowUpdateWindow().ShowLatest();
                return;
            }
            // An available update opens the window for automatic checks too; only "no update" and
            // errors stay silent unless the check is manual.
            ShowUpdateWindow().ShowAvailableUpdate(update);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            if (manual) ShowUpdateWindow().ShowError(exception.Message);
            // Automatic checks never interrupt the user with error details.
        }
        finally
        {
            // Cleared in finally, so a failed check does not block later checks.
            Interlocked.Exchange(ref _updateCheckRunning, 0);
        }
    }

    private async Task StartMonitorAsync()
    {
        try
        {
            var monitorTasks = new List<Task>();
            if (_monitorService is not null) monitorTasks.Add(_monitorService.StartAsync());
            if (_claudeUsageService is not null) monitorTasks.Add(_claudeUsageService.StartAsync());
            if (_antigravityUsageService is not null) monitorTasks.Add(_antigravityUsageService.StartAsync());
            // WhenAll waits for all three services; if any fails, one warning is shown.
            // ConfigureAwait(true) resumes on the UI thread, where the message box must run.
            await Task.WhenAll(monitorTasks).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            System.Windows.MessageBox.Show("사용량 모니터를 시작할 수 없습니다. 트레이 메뉴에서 새로고침해 주세요.", "SS USAGE", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TogglePopover()
    {
        if (_popoverWindow is null) return;
        if (_popoverWindow.IsVisible) _popoverWindow.Hide();
        else _popoverWindow.ShowNearNotificationArea();
    }

    private void ShowWidget()
    {
        if (_widgetWindow is null || _settings is null) return;
        // The flag is set and saved, so the widget reappears on the next start.
        _settings.WidgetVisible = true;
        _widgetWindow.EnsureVisibleOnScreen();
        _widgetWindow.BringToFront();
        _trayIcon?.SetWidgetVisible(true);
        SaveSettings();
    }

    private void HideWidget()
    {
        if (_widgetWindow is null || _settings is null) return;
        _settings.WidgetVisible = false;
        _widgetWindow.Hide();
        _trayIcon?.SetWidgetVisible(false);
        SaveSettings();
    }

    private void SaveWidgetPosition(double left, double top)
    {
        if (_settings is null) return;
        // The slot follows the current mode: in mini mode only the Mini* values change, and the
        // full widget's position is kept.
        if (_settings.UseMiniWidget) { _settings.MiniWidgetLeft = left; _settings.MiniWidgetTop = top; }
        else { _settings.WidgetLeft = left; _settings.WidgetTop = top; }
        SaveSettings();
    }

    private void SetMiniWidget(bool useMiniWidget)
    {
        if (_widgetWindow is null || _settings is null || _settings.UseMiniWidget == useMiniWidget) return;
        // Geometry is saved while UseMiniWidget still holds the old mode. Saving after the flip
        // would write the old layout's position and size into the new mode's slots.
        SaveWidgetPosition(_widgetWindow.Left, _widgetWindow.Top);
        SaveWidgetSize(_widgetWindow.ActualWidth, _widgetWindow.ActualHeight);
        _settings.UseMiniWidget = useMiniWidget;
        _widgetWindow.SetMiniMode(useMiniWidget);
        // Restore reads the new mode's slots. A mini widget with no saved position takes the full
        // widget's coordinates.
        RestoreWidgetSize(_widgetWindow, _settings);
        RestoreWidgetPosition(_widgetWindow, _settings);
        // The size and position just restored may lie partly off screen, so a visible widget is
        // pulled back into view.
        if (_widgetWindow.IsVisible) _widgetWindow.EnsureVisibleOnScreen();
        _trayIcon?.SetMiniWidget(useMiniWidget);
        SaveSettings();
    }

    private void SaveWidgetSize(double width, double height)
    {
        // NaN or infinite sizes are dropped without saving, so they never reach settings.
        if (_settings is null || !double.IsFinite(width) || !double.IsFinite(height)) return;
        if (_settings.UseMiniWidget) { _settings.MiniWidgetWidth = width; _settings.MiniWidgetHeight = height; }
        else { _settings.WidgetWidth = width; _settings.WidgetHeight = height; }
        SaveSettings();
    }

    private void SetPinned(bool isPinned)
    {
        if (_settings is null || _widgetWindow is null) return;
        _settings.IsPinned = isPinned;
        _widgetWindow.SetPinned(isPinned);
        SaveSettings();
    }

    private void ShowSettings()
    {
        if (_settingsWindow is null) return;
        // Syncing first makes a reopened window show the current values, not edits left from an
        // earlier session.
        _settingsWindow.SyncFromSettings();
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ShowResetStrategy()
    {
        if (_resetStrategyWindow is null) return;
        _resetStrategyWindow.SyncFromSettings();
        _resetStrategyWindow.Show();
        _resetStrategyWindow.Activate();
    }

    private void SaveResetStrategy()
    {
        // Settings are persisted before the service re-reads them through ApplySettings.
        SaveSettings();
        _resetStrategyService?.ApplySettings();
    }

    private void ShowAbout()
    {
        // Created on first use and reused afterwards. The null-forgiving operator relies on
        // OnStartup having created the update service.
        _aboutWindow ??= new AboutWindow(_applicationUpdateService!, ExitApplication);
        _aboutWindow.Show();
        _aboutWindow.Activate();
    }

    private UpdateWindow ShowUpdateWindow()
    {
        // Lazily created once. The window is returned so the caller can set its state: checking,
        // latest, available or error.
        _updateWindow ??= new UpdateWindow(_applicationUpdateService!, ExitApplication);
        _updateWindow.Show();
        _updateWindow.Activate();
        return _updateWindow;
    }

    private void SaveProviderPreferences()
    {
        // The settings window has already changed the shared AppSettings; this pushes the new
        // values to the view model and then persists them.
        ApplyProviderPreferences();
        SaveSettings();
    }

    private void ApplyProviderPreferences()
    {
        if (_settings is null || _viewModel is null) return;
        _viewModel.ApplyPreferences(_settings.ShowCodex, _settings.ShowClaude, _settings.ShowGemini, _settings.CodexColor, _settings.ClaudeColor, _settings.GeminiColor);
    }

    private static void ShowGeminiHelp() => System.Windows.MessageBox.Show(
        "Antigravity CLI 1.1.11 이상을 설치하고 agy에서 로그인하면 SS USAGE가 /usage JSON을 직접 조회합니다. 이 조회는 모델 사용량을 소비하거나 대화를 만들지 않습니다.\n\nWindows 설치: irm https://antigravity.google/cli/install.ps1 | iex\n\n구버전 CLI에서는 아래 상태표시줄 연동을 보조 방식으로 사용할 수 있습니다.\n설정 파일: " + Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".gemini", "antigravity-cli", "settings.json") + "\n\n" +
        "\"statusLine\": {\n  \"type\": \"command\",\n  \"command\": " + System.Text.Json.JsonSerializer.Serialize(
            "\"" + Path.Combine(AppContext.BaseDirectory, "UsageMonitor.AntigravityBridge.exe") + "\"") + ",\n  \"stack_with_default\": true\n}\n\n" +
        "상태표시줄이 전달하는 quota 정보만 로컬에 저장됩니다. 설정은 자동으로 변경하지 않습니다.",
        "Gemini · Antigravity 연동", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Explains to the user why a selected provider shows no usage, with next steps chosen by
    /// provider and connection state.
    /// </summary>
    private void NotifyUnavailableProvider(UsageProvider provider)
    {
        if (_viewModel is null) return;
        MonitorStatus status = _viewModel.GetProviderStatus(provider);
        // States that ProviderSelectionRules does not flag produce no message.
        if (!ProviderSelectionRules.ShouldNotifyUnavailable(status.State)) return;
        // Gemini waiting on the status-line bridge gets the full setup help instead of the short
        // message.
        if (provider == UsageProvider.Gemini && status.State == MonitorConnectionState.StatusBridgeRequired)
        {
            ShowGeminiHelp();
            return;
        }
        string name = provider.DisplayName();
        string action = provider switch
        {
            UsageProvider.Codex => status.State == MonitorConnectionState.CliNotFound
                ? "Codex 로컬 클라이언트를 설치하고 로그인한 뒤 새로고침해 주세요."
                : status.State == MonitorConnectionState.LoginRequired
                    ? "Codex 로컬 클라이언트에서 로그인한 뒤 새로고침해 주세요."
                    : "Codex 로컬 클라이언트를 실행하거나 로그인 상태를 확인한 뒤 새로고침해 주세요.",
            UsageProvider.Claude => status.State == MonitorConnectionState.ClaudeCliNotFound
                ? "Claude 로컬 클라이언트를 설치하고 로그인한 뒤 새로고침해 주세요."
                : status.State == MonitorConnectionState.LoginRequired
                    ? "Claude 로컬 클라이언트에서 로그인한 뒤 새로고침해 주세요."
                    : "Claude 로컬 클라이언트를 실행하거나 로그인 상태를 확인한 뒤 새로고침해 주세요.",
            UsageProvider.Gemini => status.State == MonitorConnectionState.LoginRequired
                ? "Antigravity CLI에서 로그인한 뒤 새로고침해 주세요."
                : "Antigravity CLI 1.1.11 이상을 설치하거나 상태표시줄 캐시 연동을 확인해 주세요.",
            _ => throw new ArgumentOutOfRangeException(nameof(provider))
        };
        System.Windows.MessageBox.Show(
            $"{name} 사용량을 현재 표시할 수 없습니다.\n\n{status.Message}\n\n{action}\n\n표시 선택은 유지됩니다.",
            name + " 연동 필요", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SaveSettings()
    {
        if (_settingsStore is null || _settings is null) return;
        // A failed write leaves the values in memory; the next call to SaveSettings writes them
        // again.
        try { _settingsStore.Save(_settings); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* Next successful state change retries. */ }
    }

    private static void RestoreWidgetPosition(MainWindow window, AppSettings settings)
    {
        // In mini mode, a null mini coordinate falls back to the full widget's. For example,
        // MiniWidgetLeft null and WidgetLeft 100 give left = 100.
        var left = settings.UseMiniWidget ? settings.MiniWidgetLeft ?? settings.WidgetLeft : settings.WidgetLeft;
        var top = settings.UseMiniWidget ? settings.MiniWidgetTop ?? settings.WidgetTop : settings.WidgetTop;
        // Both coordinates must exist and be finite; otherwise the window keeps its current
        // position.
        if (left is { } x && top is { } y && double.IsFinite(x) && double.IsFinite(y))
        {
            window.Left = x;
            window.Top = y;
        }
    }

    private static void RestoreWidgetSize(MainWindow window, AppSettings settings)
    {
        // Nullable values are passed through; ApplySavedSize decides what a missing size means.
        var width = settings.UseMiniWidget ? settings.MiniWidgetWidth : settings.WidgetWidth;
        var height = settings.UseMiniWidget ? settings.MiniWidgetHeight : settings.WidgetHeight;
        window.ApplySavedSize(width, height);
    }

    private void ExitApplication()
    {
        _popoverWindow?.Close();
        _settingsWindow?.Close();
        _resetStrategyWindow?.Close();
        _aboutWindow?.Close();
        // The widget is closed through CloseForExit and not through HideWidget, so WidgetVisible
        // is not cleared and saved.
        _widgetWindow?.CloseForExit();
        Shutdown();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs eventArgs)
    {
        base.OnSessionEnding(eventArgs);
        // Windows ending the session exits the program; it must not save the widget as hidden.
        if (!eventArgs.Cancel) ExitApplication();
    }

    protected override void OnExit(ExitEventArgs eventArgs)
    {
        // Objects built on top of the services are disposed first: the view model, the exporter
        // and the reset strategy service hold the usage services passed to them.
        _trayIcon?.Dispose();
        _applicationUpdateService?.Dispose();
        _viewModel?.Dispose();
        _resetStrategyService?.Dispose();
        _agentUsageExporter?.Dispose();
        // OnExit cannot be async, so each DisposeAsync is waited on synchronously, one service
        // after another.
        _monitorService?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _claudeUsageService?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _antigravityUsageService?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // The single-instance coordinator is released last, after all services have been disposed.
        _singleInstance?.Dispose();
        base.OnExit(eventArgs);
    }
}
