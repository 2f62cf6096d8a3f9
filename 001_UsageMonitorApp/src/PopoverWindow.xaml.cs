using System.Windows;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.App.ViewModels;

namespace UsageMonitor.App;

/// <summary>A flyout above the notification area with the same content as the widget; it hides when it loses focus.</summary>
public partial class PopoverWindow : Window
{
    public PopoverWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    public void ShowNearNotificationArea()
    {
        Show();
        // Measured after Show so the height that SizeToContent gives is known before placing.
        UpdateLayout();
        Rect area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
        Activate();
    }

    private void Window_Deactivated(object sender, EventArgs eventArgs) => Hide();

    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
