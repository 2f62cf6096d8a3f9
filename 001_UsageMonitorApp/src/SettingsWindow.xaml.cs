/*
 * Binds a shared settings object to a window of provider checkboxes, per-provider color palettes
 * and an update-on-startup option. Each user edit writes straight into that object and then calls
 * the change callback, and a provider that is newly turned on also triggers the provider callback.
 * The _updating flag keeps the change handlers quiet while the window copies settings into its
 * controls. Closing only hides the window, so the same instance is reused.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;

namespace UsageMonitor.App;

/// <summary>설정 창입니다. Codex/Claude/Gemini 사용 대상과 색상, 업데이트 옵션을 같은 창에서 관리합니다.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared with the owner and changed in place. The window keeps no copy of its own, so
    /// SyncFromSettings is the way to pick up changes made elsewhere.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action _settingsChanged;
    private readonly Action _showGeminiHelp;
    private readonly Action<UsageProvider> _providerEnabled;
    private readonly Func<Task> _checkForUpdates;
    /// <summary>
    /// True while code sets IsChecked itself. Programmatic changes also raise Checked/Unchecked,
    /// and without this guard they would be written back as if the user had made them.
    /// </summary>
    private bool _updating;

    public SettingsWindow(
        AppSettings settings,
        Action settingsChanged,
        Action showGeminiHelp,
        Action<UsageProvider> providerEnabled,
        Func<Task> checkForUpdates)
    {
        InitializeComponent();
        _settings = settings;
        _settingsChanged = settingsChanged;
        _showGeminiHelp = showGeminiHelp;
        _providerEnabled = providerEnabled;
        _checkForUpdates = checkForUpdates;

        BuildPalette(CodexPalette, "Codex");
        BuildPalette(ClaudePalette, "Claude");
        BuildPalette(GeminiPalette, "Gemini");
        SyncFromSettings();
    }

    /// <summary>
    /// Copies the current settings into the checkboxes under the _updating guard, then redraws the
    /// palette borders to match the stored colors.
    /// </summary>
    public void SyncFromSettings()
    {
        _updating = true;
        CodexCheck.IsChecked = _settings.ShowCodex;
        ClaudeCheck.IsChecked = _settings.ShowClaude;
        GeminiCheck.IsChecked = _settings.ShowGemini;
        UpdateCheck.IsChecked = _settings.CheckForUpdatesOnStartup;
        _updating = false;
        UpdatePaletteBorders();
    }

    /// <summary>
    /// Adds one button per palette color and tags it "Provider|color", for example
    /// "Claude|#336699". ColorButton_Click and UpdatePalette split that tag back apart, so the
    /// separator must not appear in a provider name.
    /// </summary>
    private void BuildPalette(Panel panel, string provider)
    {
        foreach (var color in ProviderPalette.Colors)
        {
            var button = new Button
            {
                Style = (Style)FindResource("ColorButton"),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                Tag = provider + "|" + color,
                ToolTip = color
            };
            button.Click += ColorButton_Click;
            panel.Children.Add(button);
        }
    }

    private void ProviderCheck_Changed(object sender, RoutedEventArgs eventArgs)
    {
        if (_updating || !IsInitialized)
        {
            return;
        }

        var showCodex = CodexCheck.IsChecked == true;
        var showClaude = ClaudeCheck.IsChecked == true;
        var showGemini = GeminiCheck.IsChecked == true;
        // Compares the stored flags with the new checkbox states to find a provider that was just
        // turned on. This must run before the settings are overwritten below, because afterwards
        // there is nothing left to compare against.
        var enabled = ProviderSelectionRules.NewlyEnabled(
            _settings.ShowCodex,
            _settings.ShowClaude,
            _settings.ShowGemini,
            showCodex,
            showClaude,
            showGemini);

        // At least one provider must stay shown. If the last one is unchecked, the box that raised
        // the event is checked again under the guard and nothing is saved.
        if (!showCodex && !showClaude && !showGemini)
        {
            _updating = true;
            ((CheckBox)sender).IsChecked = true;
            _updating = false;
            return;
        }

        _settings.ShowCodex = showCodex;
        _settings.ShowClaude = showClaude;
        _settings.ShowGemini = showGemini;
        _settingsChanged();
        if (enabled.HasValue)
        {
            _providerEnabled(enabled.Value);
        }
    }

    private void ColorButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        // Splitting into at most two parts keeps everything after the first '|' as the color, and
        // any malformed tag is ignored.
        var parts = tag.Split('|', 2);
        if (parts.Length != 2)
        {
            return;
        }

        // An unknown provider name changes nothing, but the borders are still redrawn and the
        // change callback still fires.
        switch (parts[0])
        {
            case "Codex":
                _settings.CodexColor = parts[1];
                break;
            case "Claude":
                _settings.ClaudeColor = parts[1];
                break;
            case "Gemini":
                _settings.GeminiColor = parts[1];
                break;
        }

        UpdatePaletteBorders();
        _settingsChanged();
    }

    private void UpdatePaletteBorders()
    {
        UpdatePalette(CodexPalette, _settings.CodexColor);
        UpdatePalette(ClaudePalette, _settings.ClaudeColor);
        UpdatePalette(GeminiPalette, _settings.GeminiColor);
    }

    /// <summary>
    /// Gives the button whose tag color matches the stored color, ignoring case, a 3px white
    /// border; every other button gets a 1px gray border.
    /// </summary>
    private static void UpdatePalette(Panel panel, string selected)
    {
        foreach (Button button in panel.Children.OfType<Button>())
        {
            var parts = (button.Tag as string)?.Split('|', 2);
            var color = parts?.ElementAtOrDefault(1);
            var isSelected = selected.Equals(color, StringComparison.OrdinalIgnoreCase);
            button.BorderBrush = isSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(93, 98, 106));
            button.BorderThickness = isSelected ? new Thickness(3) : new Thickness(1);
        }
    }

    private void GeminiHelpButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        _showGeminiHelp();
    }

    private void UpdateCheck_Changed(object sender, RoutedEventArgs eventArgs)
    {
        if (_updating || !IsInitialized)
        {
            return;
        }

        _settings.CheckForUpdatesOnStartup = UpdateCheck.IsChecked == true;
        _settingsChanged();
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _checkForUpdates();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Hide();
    }

    /// <summary>
    /// Cancelling the close keeps the window instance alive so it can be shown again; it is only
    /// hidden.
    /// </summary>
    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        eventArgs.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Runs once the native window handle exists, which is when the window can be passed to the
    /// interop helper.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs eventArgs)
    {
        base.OnSourceInitialized(eventArgs);
        WindowStyleInterop.HideFromAltTab(this);
    }
}
