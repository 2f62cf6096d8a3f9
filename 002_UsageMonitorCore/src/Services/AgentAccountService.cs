using UsageMonitor.Core.Models;

namespace UsageMonitor.Core.Services;

/// <summary>
/// What the Codex and Claude services share: account "0" is the CLI's own login, and every numbered account
/// is a folder of its own under the data folder that the CLI gets as its home. Refreshes run one at a time.
/// </summary>
public abstract class AgentAccountService<TUsage, TSnapshot> : IAsyncDisposable where TSnapshot : class
{
    private readonly string _command;
    private readonly string _homeVariable;
    private readonly string _loginArgument;
    private readonly MonitorConnectionState _notFoundState;
    private readonly bool _checkVersion;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private IReadOnlyList<AccountState> _accounts;
    private Task? _loop;

    private protected AgentAccountService(
        string command, string homeVariable, string loginArgument, MonitorConnectionState notFoundState, bool checkVersion)
    {
        _command = command;
        _homeVariable = homeVariable;
        _loginArgument = loginArgument;
        _notFoundState = notFoundState;
        _checkVersion = checkVersion;
        string? ownHome = Environment.GetEnvironmentVariable(homeVariable);
        var accounts = new List<AccountState>
        {
            new("0", string.IsNullOrEmpty(ownHome)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "." + command)
                : ownHome),
        };
        if (Directory.Exists(AccountsDirectory))
        {
            accounts.AddRange(Directory.EnumerateDirectories(AccountsDirectory)
                .Select(path => int.TryParse(Path.GetFileName(path), out int number) && number > 0 ? number : 0)
                .Where(number => number > 0)
                .Order()
                .Select(number => new AccountState(number.ToString(), AccountHome(number))));
        }
        _accounts = accounts;
    }

    public event EventHandler? Changed;

    public IReadOnlyList<TUsage> Accounts => Current.Select(account =>
        CreateUsage(account.Id, account.DisplayName, account.Home, account.Snapshot, account.Status)).ToArray();

    /// <summary>Success when any account could be read, else the default account's state.</summary>
    public MonitorStatus Status => Current.FirstOrDefault(account => account.Status.State == MonitorConnectionState.Success)?.Status
        ?? Current[0].Status;

    private protected DateTimeOffset? LastRefresh { get; private set; }

    private IReadOnlyList<AccountState> Current { get { lock (_gate) return _accounts; } }

    private string AccountsDirectory => Path.Combine(AppPaths.DataDirectory, _command);

    public async Task StartAsync()
    {
        await RefreshAccountsAsync(_checkVersion, _lifetime.Token).ConfigureAwait(false);
        _loop ??= RefreshLoop.RunAsync(token => RefreshAccountsAsync(_checkVersion, token), _lifetime.Token);
    }

    /// <summary>Creates the next free numbered folder and opens the CLI's login for it.</summary>
    public async Task AddAccountAsync()
    {
        int number = 1;
        while (Directory.Exists(AccountHome(number))) number++;
        Directory.CreateDirectory(AccountHome(number));
        Update(accounts => [.. accounts, new AccountState(number.ToString(), AccountHome(number))]);
        await LoginAsync(number.ToString()).ConfigureAwait(false);
    }

    public async Task LoginAsync(string accountId)
    {
        string? path = AgentProcess.Find(_command);
        AccountState? account = Current.FirstOrDefault(item => item.Id == accountId);
        if (path is not null && account is not null)
        {
            await AgentProcess.RunInConsoleAsync(path, [_loginArgument], AgentProcess.HomeEnvironment(_homeVariable, account.Id, account.Home), _lifetime.Token)
                .ConfigureAwait(false);
        }
        await RefreshAccountsAsync(_checkVersion, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>Deletes a numbered account's folder; the CLI's own login ("0") is never removed.</summary>
    public async Task RemoveAccountAsync(string accountId)
    {
        if (accountId == "0") return;
        await _refreshLock.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            AccountState? account = Current.FirstOrDefault(item => item.Id == accountId);
            if (account is null) return;
            if (Directory.Exists(account.Home)) Directory.Delete(account.Home, recursive: true);
            Update(accounts => accounts.Where(item => item.Id != accountId).ToArray());
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>A target can be sent to only while its home folder exists.</summary>
    public IReadOnlyList<ResetStrategyTarget> GetResetStrategyTargets() => Current
        .Select(account => new ResetStrategyTarget(_command, account.Id, account.DisplayName, account.Home, Directory.Exists(account.Home)))
        .ToArray();

    private protected async Task RefreshAccountsAsync(bool checkVersion, CancellationToken cancellationToken)
    {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? path = AgentProcess.Find(_command);
            if (path is not null && checkVersion && !await VersionAnswersAsync(path, cancellationToken).ConfigureAwait(false))
                path = null;
            foreach (AccountState account in Current)
            {
                (TSnapshot? snapshot, MonitorStatus status, string? email) = path is null
                    ? (null, new MonitorStatus(_notFoundState, $"{_command} CLI를 찾을 수 없습니다."), null)
                    : await ReadSafelyAsync(path, account, cancellationToken).ConfigureAwait(false);
                // A failed read keeps the last snapshot and e-mail, which the rows show as earlier data.
                Update(accounts => accounts.Select(item => item.Id == account.Id
                    ? item with { Snapshot = snapshot ?? item.Snapshot, Status = status, Email = email ?? item.Email }
                    : item).ToArray());
            }
            LastRefresh = DateTimeOffset.UtcNow;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private protected abstract Task<(TSnapshot? Snapshot, MonitorStatus Status, string? Email)> ReadAccountAsync(
        string path, string accountId, string home, IReadOnlyDictionary<string, string>? environment, CancellationToken cancellationToken);

    private protected abstract TUsage CreateUsage(string id, string displayName, string home, TSnapshot? snapshot, MonitorStatus status);

    private async Task<(TSnapshot?, MonitorStatus, string?)> ReadSafelyAsync(string path, AccountState account, CancellationToken cancellationToken)
    {
        try
        {
            return await ReadAccountAsync(path, account.Id, account.Home, AgentProcess.HomeEnvironment(_homeVariable, account.Id, account.Home), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (null, new MonitorStatus(MonitorConnectionState.Error, "사용량을 읽지 못했습니다: " + exception.Message), null);
        }
    }

    private static async Task<bool> VersionAnswersAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return (await AgentProcess.RunAsync(path, ["--version"], null, TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false)).ExitCode == 0;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private string AccountHome(int number) => Path.Combine(AccountsDirectory, number.ToString());

    private void Update(Func<IReadOnlyList<AccountState>, IReadOnlyList<AccountState>> change)
    {
        lock (_gate) _accounts = change(_accounts);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _lifetime.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed record AccountState(string Id, string Home)
    {
        public string? Email { get; init; }
        public string DisplayName => Email ?? $"계정 {Id}";
        public TSnapshot? Snapshot { get; init; }
        public MonitorStatus Status { get; init; } = new(MonitorConnectionState.Updating, "조회 중…");
    }
}
