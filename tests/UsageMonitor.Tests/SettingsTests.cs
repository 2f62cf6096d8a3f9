/*
 * Checks that SettingsStore round-trips every setting and falls back to defaults, and checks the
 * ProviderSelectionRules decisions. Settings are compared by serializing both objects to JSON, so
 * every public property, including the nested ResetStrategy, is compared in one assertion.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using UsageMonitor.Core.Models;
using UsageMonitor.Core.Services;

namespace UsageMonitor.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsEveryField()
    {
        using TestEnvironment environment = new();
        AppSettings settings = new()
        {
            ShowCodex = false, ShowClaude = false, ShowGemini = true, CodexColor = "#111111", ClaudeColor = "#222222", GeminiColor = "#333333",
            CheckForUpdatesOnStartup = false, WidgetVisible = false, UseMiniWidget = true, IsPinned = true,
            WidgetLeft = double.NaN, WidgetTop = 2, WidgetWidth = 3, WidgetHeight = 4, MiniWidgetLeft = 5, MiniWidgetTop = 6, MiniWidgetWidth = 7, MiniWidgetHeight = 8,
            ResetStrategy = new()
            {
                Enabled = true, Times = ["05:15", "17:00"], Targets = ["codex:1", "claude:0"], WakeFromSleep = true, OnlyWhenIdle = true,
                RetryMinutes = 9, VerifyAfterSend = true, ClaudeModel = "c", CodexModel = "x", LoggingEnabled = false,
            },
        };

        new SettingsStore().Save(settings);

        // WidgetLeft is NaN, which is not a plain JSON number, so both sides are serialized with
        // named floating-point literals allowed.
        JsonSerializerOptions named = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        Assert.Equal(JsonSerializer.Serialize(settings, named), JsonSerializer.Serialize(new SettingsStore().Load(), named));
    }

    [Fact]
    public void Load_MissingOrCorruptFile_GivesTheDefaults()
    {
        using TestEnvironment environment = new();
        // AppSettings is compared as JSON text, so equal contents match even though the objects
        // differ.
        string defaults = JsonSerializer.Serialize(new AppSettings());
        Assert.Equal(defaults, JsonSerializer.Serialize(new SettingsStore().Load()));

        Directory.CreateDirectory(AppPaths.DataDirectory);
        // A cut-off object makes the file unreadable; Load must return defaults instead of
        // throwing.
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "settings.json"), "{ \"ShowCodex\": ");

        Assert.Equal(defaults, JsonSerializer.Serialize(new SettingsStore().Load()));
    }

    [Fact]
    public void ProviderRules_NameTheNewlyShownProviderAndTheStatesWorthAMessage()
    {
        // Here both the second and third flags go from false to true between the two groups of
        // three, and the earlier one, Claude, is expected; in the last case none does, giving
        // null.
        Assert.Equal(UsageProvider.Claude, ProviderSelectionRules.NewlyEnabled(true, false, false, true, true, true));
        Assert.Equal(UsageProvider.Gemini, ProviderSelectionRules.NewlyEnabled(true, true, false, false, true, true));
        Assert.Null(ProviderSelectionRules.NewlyEnabled(true, true, false, true, false, false));

        // Every enum value is checked, so a new state is covered too; only Success and Updating
        // must give no message.
        Assert.All(Enum.GetValues<MonitorConnectionState>(), state => Assert.Equal(
            state is not (MonitorConnectionState.Success or MonitorConnectionState.Updating),
            ProviderSelectionRules.ShouldNotifyUnavailable(state)));
    }
}
