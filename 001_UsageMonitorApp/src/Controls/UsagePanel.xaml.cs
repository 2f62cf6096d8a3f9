using System.Windows.Controls;

namespace UsageMonitor.App.Controls;

/// <summary>
/// Interaction logic for UsagePanel.xaml
/// </summary>
public partial class UsagePanel : UserControl
{
    /// <summary>
    /// No code-behind logic; all behaviour comes from the XAML.
    /// </summary>
    public UsagePanel()
    {
        InitializeComponent();
    }
}
