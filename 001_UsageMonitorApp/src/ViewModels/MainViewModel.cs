using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UsageMonitor.App.Infrastructure;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.App.ViewModels;

/// <summary>
/// The widget's and the popover's data: one block per provider, kept in step with the three usage services. The
/// services raise Changed on their own threads, so every update moves to the dispatcher first.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly UsageMonitorService _codex;
    private readonly ClaudeUsageService _claude;
    private readonly AntigravityUsageService _gemini;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _clock;
    private readonly ProviderUsageViewModel _codexProvider;
    private readonly ProviderUsageViewModel _claudeProvider;
    private readonly ProviderUsageViewModel _geminiProvider;

    public MainViewModel(UsageMonitorService codex, ClaudeUsageService claude, AntigravityUsageService gemini, Dispatcher dispatcher)
    {
        _codex = codex;
        _claude = claude;
        _gemini = gemini;
        _dispatcher = dispatcher;
        _codexProvider = new ProviderUsageViewModel(UsageProvider.Codex.DisplayName(), new AsyncCommand(codex.AddAccountAsync));
        _claudeProvider = new ProviderUsageViewModel(UsageProvider.Claude.DisplayName(), new AsyncCommand(claude.AddAccountAsync));
        _geminiProvider = new ProviderUsageViewModel(UsageProvider.Gemini.DisplayName(), null);
        Providers = [_codexProvider, _claudeProvider, _geminiProvider];
        RefreshCommand = new AsyncCommand(() => Task.WhenAll(codex.RefreshAsync(), claude.RefreshAsync(force: true), gemini.RefreshAsync()));

        _codex.Changed += HandleCodexChanged;
        _claude.Changed += HandleClaudeChanged;
        _gemini.Changed += HandleGeminiChanged;
        SyncCodex();
        SyncClaude();
        SyncGemini();
        // Elapsed minutes and countdowns move with the clock, not only with new readings.
        _clock = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, (_, _) => TickRows(), dispatcher);
        _clock.Start();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<ProviderUsageViewModel> Providers { get; }

    public ICommand RefreshCommand { get; }

    public string ToolTipText { get; private set; } = "SS USAGE";

    public void ApplyPreferences(bool showCodex, bool showClaude, bool showGemini, string codexColor, string claudeColor, string geminiColor)
    {
        Apply(_codexProvider, showCodex, codexColor);
        Apply(_claudeProvider, showClaude, claudeColor);
        Apply(_geminiProvider, showGemini, geminiColor);
        UpdateToolTip();
    }

    public MonitorStatus GetProviderStatus(UsageProvider provider) => provider switch
    {
        UsageProvider.Codex => _codex.Status,
        UsageProvider.Claude => _claude.Status,
        UsageProvider.Gemini => _gemini.Status,
        _ => throw new ArgumentOutOfRangeException(nameof(provider)),
    };

    private static void Apply(ProviderUsageViewModel provider, bool visible, string color)
    {
        provider.IsVisible = visible;
        provider.Accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private void HandleCodexChanged(object? sender, EventArgs eventArgs) => _dispatcher.BeginInvoke(SyncCodex);
    private void HandleClaudeChanged(object? sender, EventArgs eventArgs) => _dispatcher.BeginInvoke(SyncClaude);
    private void HandleGeminiChanged(object? sender, EventArgs eventArgs) => _dispatcher.BeginInvoke(SyncGemini);

    private void SyncCodex() => Sync(_codexProvider.Accounts, _codex.Accounts, usage => usage.Account.Id, row => row.Id,
        usage => new CodexAccountViewModel(usage, () => _codex.LoginAsync(usage.Account.Id), _codex.RemoveAccountAsync),
        (row, usage) => row.Update(usage));

    private void SyncClaude() => Sync(_claudeProvider.Accounts, _claude.Accounts, usage => usage.Account.Id, row => row.Id,
        usage => new ClaudeAccountViewModel(usage, () => _claude.LoginAsync(usage.Account.Id), _claude.RemoveAccountAsync),
        (row, usage) => row.Update(usage));

    /// <summary>Gemini has one account and is drawn as a Codex row; it can be logged in but not removed.</summary>
    private void SyncGemini() => Sync(_geminiProvider.Accounts,
        [new CodexAccountUsage(new CodexAccount("0", _gemini.AccountName, ""), _gemini.Snapshot, _gemini.Status)],
        usage => usage.Account.Id, row => row.Id,
        usage => new CodexAccountViewModel(usage, _gemini.LoginAsync, _ => Task.CompletedTask),
        (row, usage) => row.Update(usage));

    /// <summary>Updates rows in place by account id, so a row's open popup or focus survives a refresh.</summary>
    private void Sync<TUsage, TRow>(
        ObservableCollection<object> rows, IReadOnlyList<TUsage> accounts, Func<TUsage, string> accountId, Func<TRow, string> rowId,
        Func<TUsage, TRow> create, Action<TRow, TUsage> update) where TRow : class
    {
        HashSet<string> ids = accounts.Select(accountId).ToHashSet();
        for (int index = rows.Count - 1; index >= 0; index--)
        {
            if (rows[index] is not TRow row || !ids.Contains(rowId(row))) rows.RemoveAt(index);
        }
        for (int index = 0; index < accounts.Count; index++)
        {
            TUsage usage = accounts[index];
            if (rows.OfType<TRow>().FirstOrDefault(row => rowId(row) == accountId(usage)) is { } existing) update(existing, usage);
            else rows.Insert(Math.Min(index, rows.Count), create(usage)!);
        }
        UpdateToolTip();
    }

    private void TickRows()
    {
        foreach (object row in Providers.SelectMany(provider => provider.Accounts))
        {
            if (row is CodexAccountViewModel codex) codex.Tick();
            else if (row is ClaudeAccountViewModel claude) claude.Tick();
        }
    }

    /// <summary>"SS USAGE", then each shown provider's lowest first-window percent.</summary>
    private void UpdateToolTip()
    {
        List<string> lines = ["SS USAGE"];
        if (_codexProvider.IsVisible)
            lines.Add(Line(_codexProvider.Name, _codex.Accounts.Select(usage => usage.Snapshot?.Primary?.RemainingPercent)));
        if (_claudeProvider.IsVisible)
            lines.Add(Line(_claudeProvider.Name, _claude.Accounts.Select(usage => usage.Snapshot?.Session?.RemainingPercent)));
        if (_geminiProvider.IsVisible)
            lines.Add(Line(_geminiProvider.Name, [_gemini.Snapshot?.Primary?.RemainingPercent]));
        ToolTipText = string.Join("\n", lines);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTipText)));
    }

    private static string Line(string name, IEnumerable<int?> percents) =>
        percents.Min() is { } lowest ? $"{name} {lowest}%" : $"{name} —";

    public void Dispose()
    {
        _clock.Stop();
        _codex.Changed -= HandleCodexChanged;
        _claude.Changed -= HandleClaudeChanged;
        _gemini.Changed -= HandleGeminiChanged;
    }
}
