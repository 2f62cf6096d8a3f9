using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Win32;
using UsageMonitor.App.ViewModels;

namespace UsageMonitor.App.Services;

/// <summary>The notification-area icon: a left click opens the widget, a right click the tray menu.</summary>
public sealed class TrayIconService : IDisposable
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SS USAGE";
    /// <summary>NotifyIcon refuses a longer text.</summary>
    private const int MaximumTextLength = 127;
    private readonly MainViewModel _viewModel;
    private readonly Action _open;
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly TrayMenuWindow _menu;

    public TrayIconService(
        MainViewModel viewModel, Action open, Action showWidget, Action hideWidget, Action<bool> setMiniWidget, Action showSettings,
        Action showResetStrategy, Action showAbout, ICommand refresh, Action exit)
    {
        _viewModel = viewModel;
        _open = open;
        _menu = new TrayMenuWindow(() => refresh.Execute(null), showWidget, hideWidget, setMiniWidget, showSettings, showResetStrategy,
            SetStartup, showAbout, exit);
        _menu.SetStartupEnabled(IsStartupEnabled());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = ToolTip(),
            Visible = true,
        };
        _icon.MouseClick += HandleMouseClick;
        _viewModel.PropertyChanged += HandleViewModelChanged;
    }

    public void ShowSizeMenuAtCursor() => _menu.ShowAtCursor(true);

    public void SetWidgetVisible(bool visible) => _menu.SetWidgetVisible(visible);

    public void SetMiniWidget(bool useMiniWidget) => _menu.SetMiniWidget(useMiniWidget);

    private string ToolTip() => _viewModel.ToolTipText.Length > MaximumTextLength ? _viewModel.ToolTipText[..MaximumTextLength] : _viewModel.ToolTipText;

    private void HandleMouseClick(object? sender, System.Windows.Forms.MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == System.Windows.Forms.MouseButtons.Left) _open();
        else if (eventArgs.Button == System.Windows.Forms.MouseButtons.Right) _menu.ShowNearNotificationArea();
    }

    private void HandleViewModelChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is null or nameof(MainViewModel.ToolTipText)) _icon.Text = ToolTip();
    }

    /// <summary>Start with Windows is the app's value under the user's Run key.</summary>
    private void SetStartup(bool enabled)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            if (enabled) key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        _menu.SetStartupEnabled(IsStartupEnabled());
    }

    private static bool IsStartupEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(RunValueName) is string;
    }

    public void Dispose()
    {
        _viewModel.PropertyChanged -= HandleViewModelChanged;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Close();
    }
}
