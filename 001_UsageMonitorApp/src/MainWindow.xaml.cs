using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.App.ViewModels;

namespace UsageMonitor.App;

/// <summary>The borderless desktop widget; closing it only hides it, and only the tray's exit closes it.</summary>
public partial class MainWindow : Window
{
    private const double MiniScale = 0.75;
    private readonly Action<double, double> _savePosition;
    private readonly Action<double, double> _saveSize;
    private readonly Action _hide;
    private readonly Action<bool> _setPinned;
    private readonly Action _showSizeMenu;
    private bool _closingForExit;

    public MainWindow(
        MainViewModel viewModel,
        Action<double, double> savePosition,
        Action<double, double> saveSize,
        Action hide,
        Action<bool> setPinned,
        Action showSizeMenu)
    {
        InitializeComponent();
        DataContext = viewModel;
        _savePosition = savePosition;
        _saveSize = saveSize;
        _hide = hide;
        _setPinned = setPinned;
        _showSizeMenu = showSizeMenu;
    }

    /// <summary>The window scales with its content; a size saved for the new mode is applied afterwards.</summary>
    public void SetMiniMode(bool useMiniWidget)
    {
        double scale = useMiniWidget ? MiniScale : 1;
        Width *= scale / ContentScale.ScaleX;
        Height *= scale / ContentScale.ScaleY;
        ContentScale.ScaleX = scale;
        ContentScale.ScaleY = scale;
    }

    public void SetPinned(bool isPinned)
    {
        Topmost = isPinned;
        PinButton.IsChecked = isPinned;
    }

    /// <summary>Only finite positive sizes are taken; anything else keeps the current size.</summary>
    public void ApplySavedSize(double? width, double? height)
    {
        if (width is { } savedWidth && double.IsFinite(savedWidth) && savedWidth > 0) Width = savedWidth;
        if (height is { } savedHeight && double.IsFinite(savedHeight) && savedHeight > 0) Height = savedHeight;
    }

    /// <summary>A widget on no attached screen, or never placed, moves to the primary working area's lower right.</summary>
    public void EnsureVisibleOnScreen()
    {
        DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        bool onScreen = double.IsFinite(Left) && double.IsFinite(Top) && System.Windows.Forms.Screen.AllScreens.Any(screen =>
            screen.WorkingArea.IntersectsWith(new System.Drawing.Rectangle(
                (int)(Left * dpi.DpiScaleX), (int)(Top * dpi.DpiScaleY), (int)(Width * dpi.DpiScaleX), (int)(Height * dpi.DpiScaleY))));
        if (onScreen) return;
        Rect area = SystemParameters.WorkArea;
        Left = Math.Max(area.Left, area.Right - Width - 16);
        Top = Math.Max(area.Top, area.Bottom - Height - 16);
    }

    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Toggling Topmost raises an unpinned widget above other windows without keeping it there.
        Topmost = true;
        Topmost = PinButton.IsChecked == true;
    }

    public void CloseForExit()
    {
        _closingForExit = true;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ButtonState != MouseButtonState.Pressed) return;
        // DragMove returns when the button is released, so the final position is saved once.
        DragMove();
        _savePosition(Left, Top);
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs eventArgs)
    {
        Width = Math.Max(MinWidth, Width + eventArgs.HorizontalChange);
        Height = Math.Max(MinHeight, Height + eventArgs.VerticalChange);
    }

    private void ResizeGrip_DragCompleted(object sender, DragCompletedEventArgs eventArgs) => _saveSize(Width, Height);

    private void PinButton_Click(object sender, RoutedEventArgs eventArgs) => _setPinned(PinButton.IsChecked == true);

    private void SizeButton_Click(object sender, RoutedEventArgs eventArgs) => _showSizeMenu();

    private void HideButton_Click(object sender, RoutedEventArgs eventArgs) => _hide();

    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        if (!_closingForExit)
        {
            eventArgs.Cancel = true;
            _hide();
        }
        base.OnClosing(eventArgs);
    }

    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
