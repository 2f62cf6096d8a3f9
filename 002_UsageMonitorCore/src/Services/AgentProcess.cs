using System.Diagnostics;
using UsageMonitor.Core.Protocol;

namespace UsageMonitor.Core.Services;

/// <summary>Finds and runs the agents' command-line programs.</summary>
internal static class AgentProcess
{
    private const int MaximumOutputBytes = 1_048_576;

    /// <summary>The command's full path on PATH, or null; on Windows the npm shims (.cmd) count too.</summary>
    public static string? Find(string command)
    {
        string[] extensions = OperatingSystem.IsWindows() ? [".exe", ".cmd", ".bat", ""] : [""];
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (string extension in extensions)
            {
                string candidate = Path.Combine(directory.Trim('"'), command + extension);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the program with stdin closed and returns its exit code with stdout and stderr together; a time-out
    /// throws TimeoutException, and either way the whole process tree is ended.
    /// </summary>
    public static async Task<(int ExitCode, string Output, TimeSpan Elapsed)> RunAsync(
        string command, IEnumerable<string> arguments, IReadOnlyDictionary<string, string>? environment,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        using Process process = new() { StartInfo = CreateStartInfo(command, arguments, environment, redirect: true) };
        Stopwatch stopwatch = Stopwatch.StartNew();
        process.Start();
        process.StandardInput.Close();
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            Task<string> output = BoundedStreamReader.ReadToEndAsync(process.StandardOutput.BaseStream, MaximumOutputBytes, limit.Token);
            Task<string> error = BoundedStreamReader.ReadToEndAsync(process.StandardError.BaseStream, MaximumOutputBytes, limit.Token);
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            string text = await output.ConfigureAwait(false);
            string errorText = await error.ConfigureAwait(false);
            return (process.ExitCode, string.Join(Environment.NewLine, new[] { text, errorText }.Where(part => part.Length > 0)), stopwatch.Elapsed);
        }
        catch
        {
            // A child left running would hold the CLI's session and the pipes open.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            if (limit.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                throw new TimeoutException($"{Path.GetFileName(command)} 응답이 {timeout.TotalSeconds:0}초 안에 오지 않았습니다.");
            throw;
        }
    }

    /// <summary>Nothing is redirected, so the CLI gets a console of its own for an interactive login.</summary>
    public static async Task<int> RunInConsoleAsync(
        string command, IEnumerable<string> arguments, IReadOnlyDictionary<string, string>? environment,
        CancellationToken cancellationToken)
    {
        using Process process = new() { StartInfo = CreateStartInfo(command, arguments, environment, redirect: false) };
        process.Start();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>The home variable is set only for numbered accounts; account "0" runs as the user runs the CLI.</summary>
    internal static IReadOnlyDictionary<string, string>? HomeEnvironment(string variable, string accountId, string home) =>
        accountId == "0" ? null : new Dictionary<string, string> { [variable] = home };

    internal static ProcessStartInfo CreateStartInfo(
        string command, IEnumerable<string> arguments, IReadOnlyDictionary<string, string>? environment, bool redirect)
    {
        ProcessStartInfo startInfo = new(command)
        {
            UseShellExecute = false,
            CreateNoWindow = redirect,
            RedirectStandardInput = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            // The app's own folder may be read-only or a repository the CLI would pick up.
            WorkingDirectory = Path.GetTempPath(),
        };
        if (redirect)
        {
            startInfo.StandardInputEncoding = new System.Text.UTF8Encoding(false);
        }
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
            startInfo.Environment[pair.Key] = pair.Value;
        return startInfo;
    }
}
