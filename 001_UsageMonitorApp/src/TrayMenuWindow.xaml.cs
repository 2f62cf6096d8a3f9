/*
 * Acts as a custom tray menu in which each button hands its work to a callback supplied by the
 * owner and usually hides the menu. The owner pushes widget, size and startup state in through the
 * Set methods, and those methods only redraw the check marks. Button clicks read the same state to
 * decide which callback to call or what value to pass. Showing the menu positions it next to the
 * cursor or at the bottom-right of the work area, and losing focus hides it.
 */
using System.Windows;
using System.Windows.Media;
using UsageMonitor.App.Infrastructure;

namespace UsageMonitor.App;

public partial class TrayMenuWindow : Window
{
    private readonly Action _refresh;
    private readonly Action _showWidget;
    private readonly Action _hideWidget;
    private readonly Action<bool> _setMiniWidget;
    private readonly Action<bool> _setStartup;
    private readonly Action _showSettings;
    private readonly Action _showResetStrategy;
    private readonly Action _showAbout;
    private readonly Action _exit;
    /// <summary>
    /// Mirrors of owner state, set only through the Set methods. The menu never changes them
    /// itself, so they stay stale until the owner reports back.
    /// </summary>
    private bool _widgetVisible;
    private bool _useMiniWidget;
    private bool _startupEnabled;

    public TrayMenuWindow(
        Action refresh,
        Action showWidget,
        Action hideWidget,
        Action<bool> setMiniWidget,
        Action showSettings,
        Action showResetStrategy,
        Action<bool> setStartup,
        Action showAbout,
        Action exit)
    {
        InitializeComponent();
        _refresh = refresh;
        _showWidget = showWidget;
        _hideWidget = hideWidget;
        _setMiniWidget = setMiniWidget;
        _showSettings = showSettings;
        _showResetStrategy = showResetStrategy;
        _setStartup = setStartup;
        _showAbout = showAbout;
        _exit = exit;

        UpdateChecks();
    }

    public void SetWidgetVisible(bool visible)
    {
        _widgetVisible = visible;
        UpdateChecks();
    }

    public void SetMiniWidget(bool useMiniWidget)
    {
        _useMiniWidget = useMiniWidget;
        UpdateChecks();
    }

    public void SetStartupEnabled(bool enabled)
    {
        _startupEnabled = enabled;
        UpdateChecks();
    }

    public void ShowNearNotificationArea()
    {
        ShowAtCursor(false, anchorToNotificationArea: true);
    }

    public void ShowAtCursor(bool expandSizeSettings)
    {
        ShowAtCursor(expandSizeSettings, anchorToNotificationArea: false);
    }

    /// <summary>
    /// Any menu already open is hidden first, so a second request moves it instead of leaving it in
    /// place.
    /// </summary>
    private void ShowAtCursor(bool expandSizeSettings, bool anchorToNotificationArea)
    {
        if (IsVisible)
        {
            Hide();
        }

        SetSizeSubmenuVisible(expandSizeSettings);

        var cursorPoint = System.Windows.Forms.Cursor.Position;
        var workArea = System.Windows.Forms.Screen.FromPoint(cursorPoint).WorkingArea;
        // The window is shown while fully transparent and laid out, so ActualWidth and
        // ActualHeight are real before the position is computed, and the user never sees it in the
        // wrong place.
        Opacity = 0;
        Show();
        UpdateLayout();

        // Cursor and work-area values are in device pixels, while Left and Top are in
        // device-independent units. Example: at a scale of 1.5, a work-area right edge of 2880px
        // becomes 1920.
        var dpi = VisualTreeHelper.GetDpi(this);
        var areaLeft = workArea.Left / dpi.DpiScaleX;
        var areaTop = workArea.Top / dpi.DpiScaleY;
        var areaRight = workArea.Right / dpi.DpiScaleX;
        var areaBottom = workArea.Bottom / dpi.DpiScaleY;

        if (anchorToNotificationArea)
        {
            // The menu is placed 12 units in from the work area's bottom-right corner, but never
            // closer than 8 to its left or top edge. Example: with areaRight 1920 and a width of
            // 240, Left = 1668.
            Left = Math.Max(areaLeft + 8, areaRight - ActualWidth - 12);
            Top = Math.Max(areaTop + 8, areaBottom - ActualHeight - 12);
        }
        else
        {
            var cursorX = cursorPoint.X / dpi.DpiScaleX;
            var cursorY = cursorPoint.Y / dpi.DpiScaleY;
            // The menu opens to the right of and below the cursor when it fits, and flips to the
            // other side when it does not. Example: cursorX 1800, width 240, areaRight 1920 gives
            // 2052 > 1920, so Left = 1800 - 240 - 8 = 1552.
            Left = cursorX + ActualWidth + 12 <= areaRight ? cursorX + 8 : cursorX - ActualWidth - 8;
            Top = cursorY + ActualHeight + 12 <= areaBottom ? cursorY + 8 : cursorY - ActualHeight - 8;
            // The result is then clamped so the menu keeps an 8-unit margin inside the work area.
            Left = Math.Clamp(Left, areaLeft + 8, areaRight - ActualWidth - 8);
            Top = Math.Clamp(Top, areaTop + 8, areaBottom - ActualHeight - 8);
        }

        Opacity = 1;
        Activate();
    }

    /// <summary>
    /// The guard returns early when the XAML elements have not been created yet.
    /// </summary>
    private void UpdateChecks()
    {
        if (!IsInitialized)
        {
            return;
        }

        WidgetVisibleCheck.Visibility = CheckVisibility(_widgetVisible);
        StandardSizeCheck.Visibility = CheckVisibility(!_useMiniWidget);
        MiniSizeCheck.Visibility = CheckVisibility(_useMiniWidget);
        StartupCheck.Visibility = CheckVisibility(_startupEnabled);
    }

    private static Visibility CheckVisibility(bool isChecked)
    {
        // Hidden rather than Collapsed keeps the check mark's layout space reserved when it is
        // unchecked.
        return isChecked ? Visibility.Visible : Visibility.Hidden;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        _refresh();
        Hide();
    }

    /// <summary>
    /// This toggles the widget based on the mirrored flag. The owner is expected to call
    /// SetWidgetVisible to update it afterwards.
    /// </summary>
    private void WidgetVisibleButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_widgetVisible)
        {
            _hideWidget();
        }
        else
        {
            _showWidget();
        }

        Hide();
    }

    private void StandardSizeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        _setMiniWidget(false);
        Hide();
    }

    /// <summary>
    /// This is the only button that leaves the menu open; it just expands or collapses the size
    /// submenu.
    /// </summary>
    private void SizeSettingsButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        SetSizeSubmenuVisible(SizeSubmenu.Visibility != Visibility.Visible);
    }

    private void SetSizeSubmenuVisible(bool visible)
    {
        if (!IsInitialized)
        {
            return;
        }

        // The bottom edge is recorded before the submenu changes size, and Top is then moved so
        // that edge stays put, making the menu grow or shrink upward. The step is skipped when the
        // menu is hidden or Top is not yet a finite number.
        var bottom = Top + ActualHeight;
        SizeSubmenu.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SizeSettingsArrow.RenderTransform = new RotateTransform(visible ? 90 : 0);
        if (IsVisible && double.IsFinite(bottom))
        {
            UpdateLayout();
            Top = bottom - ActualHeight;
        }
    }

    private void MiniSizeButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        _setMiniWidget(true);
        Hide();
    }

    private void StartupButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        _setStartup(!_startupEnabled);
        Hide();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Hide();
        _showSettings();
    }

    private void ResetStrategyButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Hide();
        _showResetStrategy();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Hide();
        _showAbout();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Hide();
        _exit();
    }

    /// <summary>
    /// Clicking anywhere else closes the menu, and the submenu is collapsed so the next opening
    /// starts closed unless ShowAtCursor asks otherwise.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs eventArgs)
    {
        SetSizeSubmenuVisible(false);
        Hide();
    }

    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
