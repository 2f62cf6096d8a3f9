/*
 * Finds the newest stable release that offers a win-x64 asset, downloads its package, verifies its
 * size and SHA-256 hash, extracts the installer from the zip and starts a separate helper to run
 * it. CheckAsync reads the product's directory listing from the repository contents API. It then
 * reads each version's release.json from newest to oldest and returns an AvailableUpdate, or null.
 * A caller passes that record to DownloadAsync, passes the returned archive path to
 * ExtractInstaller, then passes the extracted path and the record's silent arguments to
 * LaunchInstaller. One HttpClient serves both instance methods until Dispose releases it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using UsageMonitor.Core.Updates;

namespace UsageMonitor.App.Services;

/// <summary>Checks the public release repository and downloads one verified Windows package.</summary>
public sealed class ApplicationUpdateService : IDisposable
{
    /// <summary>
    /// Evaluated on every read, so the host override is looked up each time rather than cached.
    /// </summary>
    public static string ProductContentsUrl => ReleaseHost + "/api/v1/repos/fenvora/SS-Releases/contents/SS-USAGE?ref=main";

    /// <summary>
    /// Used both as the product key given to StableAsset and as the folder name under the temp
    /// directory.
    /// </summary>
    private const string ProductId = "SS-USAGE";
    /// <summary>USAGE_MONITOR_RELEASE_HOST, when set, replaces the public host, so a test can serve releases locally.</summary>
    private static string ReleaseHost =>
        Environment.GetEnvironmentVariable("USAGE_MONITOR_RELEASE_HOST") is { Length: > 0 } host ? host.TrimEnd('/') : "https://git.telnora.kr";
    /// <summary>
    /// The only platform asset ever looked up in a manifest.
    /// </summary>
    private const string PlatformId = "win-x64";
    /// <summary>
    /// Ends with a slash; ReleaseUrl appends the escaped version and file name to it.
    /// </summary>
    private static string ReleaseBaseUrl => ReleaseHost + "/fenvora/SS-Releases/raw/branch/main/SS-USAGE/";

    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        // A JSON body that is the literal null becomes a JsonException instead of a null list.
        IReadOnlyList<RepositoryContent> directories = JsonSerializer.Deserialize<IReadOnlyList<RepositoryContent>>(
            await _httpClient.GetStringAsync(ProductContentsUrl, cancellationToken).ConfigureAwait(false), SerializerOptions)
            ?? throw new JsonException("배포 저장소의 제품 디렉터리를 읽을 수 없습니다.");

        // Lazily evaluated during the loop: only directory entries whose names parse as stable
        // versions survive, ordered highest first.
        IEnumerable<(string Name, Version Parsed)> candidates = directories
            .Where(entry => string.Equals(entry.Type, "dir", StringComparison.OrdinalIgnoreCase))
            .Select(entry => (entry.Name, Parsed: StableReleaseManifest.ParseStableVersion(entry.Name)))
            .Where(entry => entry.Parsed is not null)
            .OrderByDescending(entry => entry.Parsed);

        // A version without a win-x64 asset is skipped, so the newest version that has one
        // decides. For example, with 1.3.0 lacking the asset, 1.2.0 having it and 1.1.0 running,
        // 1.2.0 is returned. A failed manifest request or parse ends the whole check with an
        // exception.
        foreach ((string versionName, Version? parsed) in candidates)
        {
            Uri manifestUrl = ReleaseUrl(versionName, "release.json");
            StableReleaseManifest manifest = StableReleaseManifest.Parse(await _httpClient.GetStringAsync(manifestUrl, cancellationToken).ConfigureAwait(false));
            ReleaseAsset? platformAsset = manifest.StableAsset(ProductId, versionName, PlatformId);
            if (platformAsset is null)
                continue;

            // Candidates are sorted descending, so once the first version with the asset is not
            // newer than the running build, no later one can be, and the search stops.
            if (parsed! <= CurrentVersion())
                return null;

            // A manifest without SilentArgs falls back to the fixed silent-install switches below.
            return new AvailableUpdate(
                manifest.Version,
                manifest.Notes,
                ReleaseUrl(versionName, platformAsset.File),
                platformAsset.Sha256,
                platformAsset.Size,
                platformAsset.Installer!,
                platformAsset.SilentArgs ?? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
        }

        return null;
    }

    public async Task<string> DownloadAsync(AvailableUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Each version gets its own temp folder, so packages from different versions never
        // collide.
        string downloadDirectory = Path.Combine(Path.GetTempPath(), ProductId, update.Version);
        Directory.CreateDirectory(downloadDirectory);
        string destinationPath = Path.Combine(downloadDirectory, Path.GetFileName(update.PackageUrl.LocalPath));
        // Data goes to this side file first, so destinationPath is replaced only after the size
        // and hash checks pass.
        string temporaryPath = destinationPath + ".download";

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(update.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            long? totalLength = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length skips this early rejection, and the byte count
            // checked after the copy decides instead.
            if (totalLength is > 0 && totalLength != update.Size)
                throw new InvalidDataException("업데이트 파일 크기가 릴리스 정보와 일치하지 않습니다.");

            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using FileStream destination = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            byte[] buffer = new byte[81_920];
            long totalRead = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                totalRead += bytesRead;
                // Progress is only reported when the length is known. For example, 40,960 of
                // 81,920 bytes reports 50.
                if (totalLength is > 0)
                    progress?.Report((int)Math.Clamp(totalRead * 100 / totalLength.Value, 0, 100));
            }

            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Closing here releases the FileShare.None lock, which would otherwise block the
            // OpenRead used for hashing.
            destination.Close();

            // This check runs whether or not the server sent a length header.
            if (totalRead != update.Size)
                throw new InvalidDataException("다운로드한 업데이트 파일 크기가 일치하지 않습니다.");

            string actualHash;
            // Closed before the move below: Windows refuses to rename a file that is still open.
            await using (FileStream hashSource = File.OpenRead(temporaryPath))
                actualHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(hashSource, cancellationToken).ConfigureAwait(false));
            // ToHexString yields uppercase, so the comparison ignores case to accept lowercase
            // manifest hashes.
            if (!actualHash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("다운로드한 업데이트 파일의 체크섬이 일치하지 않습니다.");

            File.Move(temporaryPath, destinationPath, overwrite: true);
            progress?.Report(100);
            return destinationPath;
        }
        catch
        {
            // Runs on any failure, cancellation included, after the try block's streams are
            // disposed, so no partial .download file is left behind.
            File.Delete(temporaryPath);
            throw;
        }
    }

    public static string ExtractInstaller(string archivePath, AvailableUpdate update)
    {
        // The installer is extracted into an "installer" folder beside the downloaded archive.
        string extractionDirectory = Path.Combine(Path.GetDirectoryName(archivePath) ?? Path.GetTempPath(), "installer");
        Directory.CreateDirectory(extractionDirectory);
        string installerPath = Path.Combine(extractionDirectory, update.Installer);

        using System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
        // Matches the full entry path exactly and case-sensitively. SingleOrDefault throws if the
        // archive holds two matching entries.
        System.IO.Compression.ZipArchiveEntry? entry = archive.Entries.SingleOrDefault(item => string.Equals(item.FullName, update.Installer, StringComparison.Ordinal));
        if (entry is null || entry.Length <= 0)
            throw new InvalidDataException("업데이트 패키지에서 설치 프로그램을 찾을 수 없습니다.");
        entry.ExtractToFile(installerPath, overwrite: true);
        return installerPath;
    }

    public static void LaunchInstaller(string installerPath, string silentArguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        // The helper is expected to sit beside the running application.
        string sourceUpdater = Path.Combine(AppContext.BaseDirectory, "UsageMonitor.Updater.exe");
        if (!File.Exists(sourceUpdater))
            throw new FileNotFoundException("업데이트 도우미를 찾을 수 없습니다.", sourceUpdater);

        // A disposable copy outside Program Files lets the helper replace every installed application file.
        string helperDirectory = Path.Combine(Path.GetTempPath(), ProductId, "updater");
        Directory.CreateDirectory(helperDirectory);
        string helperPath = Path.Combine(helperDirectory, "UsageMonitor.Updater.exe");
        // Overwriting refreshes any copy left by an earlier update.
        File.Copy(sourceUpdater, helperPath, overwrite: true);

        ProcessStartInfo startInfo = new(helperPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList quotes each value on its own, so paths containing spaces reach the helper
        // intact.
        startInfo.ArgumentList.Add("--installer");
        startInfo.ArgumentList.Add(Path.GetFullPath(installerPath));
        startInfo.ArgumentList.Add("--process-id");
        // Invariant culture keeps the process id as plain digits.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--application");
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UsageMonitor.exe"));
        startInfo.ArgumentList.Add("--silent-args");
        startInfo.ArgumentList.Add(silentArguments);

        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("업데이트 도우미를 실행할 수 없습니다.");
    }

    /// <summary>
    /// Each segment is escaped, so characters in a version or file name cannot change the URL path.
    /// </summary>
    private static Uri ReleaseUrl(string version, string file)
        => new(ReleaseBaseUrl + Uri.EscapeDataString(version) + "/" + Uri.EscapeDataString(file));

    /// <summary>
    /// Without a readable entry-assembly version, 0.0.0 is used, so any stable release counts as
    /// newer.
    /// </summary>
    private static Version CurrentVersion()
        => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    public void Dispose() => _httpClient.Dispose();
}

public sealed record AvailableUpdate(string Version, string Notes, Uri PackageUrl, string Sha256, long Size, string Installer, string SilentArguments);

/// <summary>
/// Only the name and type of each listing entry are read; CheckAsync keeps the entries whose type
/// is "dir".
/// </summary>
public sealed record RepositoryContent([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("type")] string Type);
