using System.Text.Json.Serialization;

namespace UsageMonitor.Core.Updates;

/// <summary>
/// One downloadable package of a release; StableReleaseManifest.StableAsset decides whether it may be used.
/// </summary>
public sealed record ReleaseAsset(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("installer")] string? Installer,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("silentArgs")] string? SilentArgs);
