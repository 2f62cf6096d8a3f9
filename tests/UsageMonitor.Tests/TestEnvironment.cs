/*
 * Each instance saves the listed variables, points them at a new temp root, and on Dispose
 * restores them and deletes the root, so one instance must be disposed before the next is made.
 * Tests change stub behaviour through SetState, which writes per-CLI state files under the root.
 * StubsDirectory finds the stub scripts by walking up from the test binaries.
 */
using System.Text.Json.Nodes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UsageMonitor.Tests;

/// <summary>
/// Puts every home and data folder in a fresh temp folder and the CLI stand-ins first on PATH; the tests run one
/// at a time because these are process-wide variables.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    private static readonly string[] Variables =
        ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR", "CODEX_HOME", "CLAUDE_CONFIG_DIR", "PATH", "USAGE_MONITOR_RELEASE_HOST"];
    /// <summary>
    /// Read when the field initializes, before the constructor changes anything; a variable that
    /// was unset is saved as null, and restoring null unsets it again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public TestEnvironment(bool withStubs = true)
    {
        Root = Directory.CreateTempSubdirectory("usage-monitor-").FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName);
        // Cleared so no outer value points the services away from the new HOME.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", null);
        // Without stubs PATH names only a folder that is never created, so no CLI can be found.
        Environment.SetEnvironmentVariable("PATH", withStubs ? StubsDirectory + Path.PathSeparator + _saved["PATH"] : Path.Combine(Root, "no-cli"));
    }

    public string Root { get; }

    public string CodexState => Path.Combine(Root, ".codex", "stub-state.json");
    public string ClaudeState => Path.Combine(Root, ".claude", "stub-state.json");
    public string AgyState => Path.Combine(Root, ".gemini", "antigravity-cli", "stub-state.json");

    private static string StubsDirectory
    {
        get
        {
            // Walks from the output folder up to the filesystem root, taking the first folder
            // whose stubs subfolder holds stub_state.py, and throws if none does.
            for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "stubs", "stub_state.py"))) return Path.Combine(folder.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/");
        }
    }

    /// <summary>Changes one value in a stand-in's state file, as a user's CLI would change on its own.</summary>
    public static void SetState(string stateFile, string key, JsonNode? value)
    {
        // A missing file starts as an empty object; other keys in an existing file are kept.
        JsonObject state = File.Exists(stateFile) ? JsonNode.Parse(File.ReadAllText(stateFile))!.AsObject() : [];
        state[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
        File.WriteAllText(stateFile, state.ToJsonString());
    }

    public void Dispose()
    {
        foreach ((string name, string? value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, recursive: true);
    }
}
