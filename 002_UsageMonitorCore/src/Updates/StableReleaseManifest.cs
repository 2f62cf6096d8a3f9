/*
 * Reads a release manifest from JSON and picks a downloadable asset only when the manifest
 * describes a stable release. Parse builds the record, and StableAsset then checks the product,
 * the channel, the version and each asset before returning one. ParseStableVersion and
 * IsSafeFileName provide the format checks that StableAsset relies on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace UsageMonitor.Core.Updates;

public sealed record StableReleaseManifest(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("releasedAt")] DateTimeOffset ReleasedAt,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("assets")] IReadOnlyList<ReleaseAsset> Assets)
{
    /// <summary>
    /// Case-insensitive matching lets "Version" and "version" bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex StableVersionPattern =
        new(@"^\d+\.\d+\.\d+$",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static StableReleaseManifest Parse(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The JSON literal null deserializes to null, which becomes a JsonException here, so Parse
        // never returns null.
        return JsonSerializer.Deserialize<StableReleaseManifest>(
                   json, SerializerOptions)
               ?? throw new JsonException("릴리스 정보를 읽을 수 없습니다.");
    }

    public ReleaseAsset? StableAsset(
        string product, string directoryVersion, string platform)
    {
        // Version must equal directoryVersion ordinally, so "1.2.3" against "v1.2.3" yields null.
        if (!string.Equals(Product, product, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Channel, "stable",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Version, directoryVersion, StringComparison.Ordinal)
            || ParseStableVersion(Version) is null)
        {
            return null;
        }

        // A missing assets list counts as empty; the first asset passing every check wins.
        return (Assets ?? [])
            .FirstOrDefault(asset =>
                string.Equals(asset.Platform, platform,
                    StringComparison.OrdinalIgnoreCase)
                && IsSafeFileName(asset.File)
                && IsSafeFileName(asset.Installer)
                && asset.Size > 0
                && asset.Sha256.Length == 64
                && asset.Sha256.All(Uri.IsHexDigit));
    }

    public static System.Version? ParseStableVersion(string? value)
        => value is not null && StableVersionPattern.IsMatch(value)
           && System.Version.TryParse(value, out var result)
            ? result
            : null;

    /// <summary>
    /// Both slashes are rejected explicitly because GetInvalidFileNameChars differs by platform, so
    /// a name stays one path segment.
    /// </summary>
    private static bool IsSafeFileName(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !value.Contains('/')
           && !value.Contains('\\');
}
