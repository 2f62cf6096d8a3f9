/*
 * Handles account menu item clicks by walking up the clicked element's Parent chain and closing
 * the first Popup it finds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UsageMonitor.App.Controls;

public partial class ProviderUsagePanel : UserControl
{
    public ProviderUsagePanel()
    {
        InitializeComponent();
    }

    private void AccountMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The walk ends quietly with nothing closed if no ancestor is a Popup or a parent is not a
        // FrameworkElement.
        for (var current = sender as FrameworkElement; current is not null; current = current.Parent as FrameworkElement)
        {
            if (current is Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
        }
    }
}
