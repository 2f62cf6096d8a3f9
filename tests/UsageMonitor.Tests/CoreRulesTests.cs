/*
 * Checks core rules in isolation: which release asset a stable manifest offers, how Claude's reset
 * text maps to a time, and how the bounded readers treat lines and streams right at their byte
 * limit. Manifest and Asset build JSON that is valid by default, so each case changes one field.
 */
using System.Text;
using System.Text.Json;
using UsageMonitor.Core.Protocol;
using UsageMonitor.Core.Updates;

namespace UsageMonitor.Tests;

public sealed class CoreRulesTests
{
    /// <summary>
    /// 64 hex digits, the length of a SHA-256 digest, so the default asset passes the hash check.
    /// </summary>
    private const string Hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    /// <summary>
    /// In the $$ raw strings {{…}} interpolates and single braces stay literal JSON.
    /// </summary>
    private static StableReleaseManifest Manifest(string product = "SS-USAGE", string channel = "stable", string version = "1.2.3", string assets = "") =>
        StableReleaseManifest.Parse($$"""
            {"product":"{{product}}","displayName":"SS USAGE","version":"{{version}}","channel":"{{channel}}",
             "releasedAt":"2026-12-01T00:00:00Z","notes":"n","assets":[{{assets}}]}
            """);

    private static string Asset(string platform = "win-x64", string file = "p.zip", string installer = "setup.exe", long size = 10, string sha = Hash) =>
        $$"""{"platform":"{{platform}}","file":"{{file}}","installer":"{{installer}}","size":{{size}},"sha256":"{{sha}}"}""";

    [Fact]
    public void StableAsset_TakesTheFirstSafeAssetForThePlatformAndRefusesTheRest()
    {
        // Refused in turn: another platform, a file reaching up a folder, an installer in a
        // subfolder, size 0 and a bad hash. Both good.zip and second.zip pass, and the first wins.
        StableReleaseManifest manifest = Manifest(assets: string.Join(",",
            Asset(platform: "linux-x64", file: "linux.zip"), Asset(file: "..\\\\up.zip"), Asset(installer: "a/setup.exe"),
            Asset(size: 0), Asset(sha: "XYZ"), Asset(file: "good.zip"), Asset(file: "second.zip")));

        // Product and platform are expected to match without regard to case.
        Assert.Equal("good.zip", manifest.StableAsset("ss-usage", "1.2.3", "WIN-X64")?.File);
        Assert.Null(manifest.StableAsset("SS-USAGE", "1.2.4", "win-x64"));
        Assert.Null(manifest.StableAsset("OTHER", "1.2.3", "win-x64"));
        Assert.Null(Manifest(channel: "beta", assets: Asset()).StableAsset("SS-USAGE", "1.2.3", "win-x64"));
        // A two-part version and a prerelease are both refused, even when they match.
        Assert.Null(Manifest(version: "1.2", assets: Asset()).StableAsset("SS-USAGE", "1.2", "win-x64"));
        Assert.Null(Manifest(version: "1.2.3-rc1", assets: Asset()).StableAsset("SS-USAGE", "1.2.3-rc1", "win-x64"));
        Assert.Throws<JsonException>(() => StableReleaseManifest.Parse("null"));
    }

    [Fact]
    public void ClaudeResetTimeParser_MapsTheClockAndPicksTheNextTimeOrNearestYear()
    {
        DateTimeOffset reference = new(2026, 12, 30, 10, 0, 0, TimeSpan.Zero);

        // The reference is 10:00 UTC: 12:05am on the same day has passed, so it moves to the next
        // day, while 12pm is still ahead and stays on that day.
        Assert.Equal(new DateTimeOffset(2026, 12, 31, 0, 5, 0, TimeSpan.Zero), ClaudeResetTimeParser.Parse("12:05am (UTC)", reference));
        Assert.Equal(new DateTimeOffset(2026, 12, 30, 12, 0, 0, TimeSpan.Zero), ClaudeResetTimeParser.Parse("12pm (UTC)", reference));
        // 8:20am already passed on the 30th, so the next one is the 31st.
        Assert.Equal(new DateTimeOffset(2026, 12, 31, 8, 20, 0, TimeSpan.Zero), ClaudeResetTimeParser.Parse("8:20am (UTC)", reference));
        // A month and day with no year, already past in the reference year, is placed in the
        // following year.
        Assert.Equal(new DateTimeOffset(2027, 1, 13, 8, 30, 0, TimeSpan.Zero), ClaudeResetTimeParser.Parse("Jan 13, 8:30am (UTC)", reference));
        // Berlin is an hour ahead of UTC in winter.
        Assert.Equal(new DateTimeOffset(2027, 1, 2, 8, 0, 0, TimeSpan.FromHours(1)), ClaudeResetTimeParser.Parse("January 2 8am (Europe/Berlin)", reference));
        // An impossible clock or date gives null.
        Assert.Null(ClaudeResetTimeParser.Parse("13:00pm", reference));
        Assert.Null(ClaudeResetTimeParser.Parse("Feb 30, 8am (UTC)", reference));
    }

    [Fact]
    public async Task BoundedReaders_AcceptExactlyTheLimitAndRefuseOneByteMore()
    {
        // The limit is 11 bytes: the CRLF ending is removed, an 11-byte line passes, and the last
        // line without a newline is still returned before null marks the end.
        BoundedJsonLineReader lines = new(new MemoryStream(Encoding.UTF8.GetBytes("0123456789\r\n01234567890\nx")), maximumLineBytes: 11);
        Assert.Equal("0123456789", await lines.ReadLineAsync(CancellationToken.None));
        Assert.Equal("01234567890", await lines.ReadLineAsync(CancellationToken.None));
        Assert.Equal("x", await lines.ReadLineAsync(CancellationToken.None));
        Assert.Null(await lines.ReadLineAsync(CancellationToken.None));
        // An 11-byte line against a 10-byte limit throws InvalidDataException.
        BoundedJsonLineReader tooLong = new(new MemoryStream(Encoding.UTF8.GetBytes("01234567890\n")), maximumLineBytes: 10);
        await Assert.ThrowsAsync<InvalidDataException>(() => tooLong.ReadLineAsync(CancellationToken.None).AsTask());

        // ReadToEndAsync follows the same rule: three bytes fit a limit of three, four throw.
        Assert.Equal("abc", await BoundedStreamReader.ReadToEndAsync(new MemoryStream("abc"u8.ToArray()), 3, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => BoundedStreamReader.ReadToEndAsync(new MemoryStream("abcd"u8.ToArray()), 3, CancellationToken.None));
    }
}
