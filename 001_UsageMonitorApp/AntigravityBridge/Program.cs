// Status-line command for Antigravity CLIs older than 1.1.11, which have no usage command: the CLI hands
// its status-line JSON on stdin, and the quota part of it is kept for AntigravityUsageService to read.
// It prints nothing, so the CLI's own status line stays as it was, and it always exits 0.
using System.Text.Json;
using System.Text.Json.Nodes;
using UsageMonitor.Core.Services;

try
{
    using Stream input = Console.OpenStandardInput();
    if (JsonNode.Parse(input) is JsonObject status && status["quotas"] is JsonArray quotas)
    {
        JsonObject cache = new() { ["updatedAt"] = DateTimeOffset.UtcNow, ["quotas"] = quotas.DeepClone() };
        AtomicFile.WriteAllText(AntigravityUsageService.CachePath, cache.ToJsonString());
    }
}
catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
{
    // A broken payload or an unwritable cache must never break the CLI's status line.
}
return 0;
