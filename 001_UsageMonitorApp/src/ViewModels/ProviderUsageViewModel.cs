using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace UsageMonitor.App.ViewModels;

/// <summary>One provider's block in the widget: its header and its account rows.</summary>
public sealed class ProviderUsageViewModel(string name, ICommand? addAccountCommand) : INotifyPropertyChanged
{
    private Brush _accent = Brushes.Gray;
    private bool _isVisible = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; } = name;

    /// <summary>Null for a provider with a single account, which hides the account menu.</summary>
    public ICommand? AddAccountCommand { get; } = addAccountCommand;

    /// <summary>CodexAccountViewModel or ClaudeAccountViewModel rows, each drawn by its own template.</summary>
    public ObservableCollection<object> Accounts { get; } = [];

    public Brush Accent
    {
        get => _accent;
        set { _accent = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Accent))); }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set { _isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible))); }
    }
}
