/*
 * Tests ApplicationUpdateService against a local HTTP server that serves a release listing,
 * manifests and a zip. It also tests the separate Updater program by running it with shell scripts
 * as the installer and the app. ReleaseServer sets USAGE_MONITOR_RELEASE_HOST so the service
 * fetches from it, and TestEnvironment restores that variable on dispose. Package builds a zip
 * with one setup.exe entry, and Manifest describes it with its size and SHA-256.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UsageMonitor.App.Services;

namespace UsageMonitor.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The listing path returns the release folders; each version's release.json and zip sit under
    /// the raw path.
    /// </summary>
    private const string Listing = "/api/v1/repos/fenvora/SS-Releases/contents/SS-USAGE";
    private const string Releases = "/fenvora/SS-Releases/raw/branch/main/SS-USAGE/";

    [Fact]
    public async Task CheckAsync_TakesTheNewestStableVersionThatHasAWindowsPackage()
    {
        using TestEnvironment environment = new();
        byte[] package = Package();
        using ReleaseServer server = new(new()
        {
            [Listing] = """[{"name":"99.1.0","type":"dir"},{"name":"99.0.0","type":"dir"},{"name":"1.0.0","type":"dir"},{"name":"99.2.0","type":"file"},{"name":"beta","type":"dir"}]""",
            [Releases + "99.1.0/release.json"] = Manifest("99.1.0", "linux-x64", package),
            [Releases + "99.0.0/release.json"] = Manifest("99.0.0", "win-x64", package),
        });
        using ApplicationUpdateService service = new();

        AvailableUpdate update = (await service.CheckAsync())!;

        // Installer, size and silent arguments come from the win-x64 asset of the chosen manifest.
        Assert.Equal(("99.0.0", "setup.exe", package.LongLength, "/S"), (update.Version, update.Installer, update.Size, update.SilentArguments));
        Assert.Equal(new Uri(server.Address + Releases + "99.0.0/SS-USAGE-99.0.0.zip"), update.PackageUrl);
    }

    [Fact]
    public async Task DownloadAsync_KeepsAVerifiedPackageAndDeletesAMismatch()
    {
        using TestEnvironment environment = new();
        byte[] package = Package();
        using ReleaseServer server = new(new() { [Releases + "99.0.0/SS-USAGE-99.0.0.zip"] = package });
        using ApplicationUpdateService service = new();
        // Built by hand with the package's real hash in lowercase hex, so this test does not
        // depend on CheckAsync.
        AvailableUpdate update = new("99.0.0", "", new Uri(server.Address + Releases + "99.0.0/SS-USAGE-99.0.0.zip"),
            Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), package.LongLength, "setup.exe", "/S");

        string archive = await service.DownloadAsync(update);
        string installer = ApplicationUpdateService.ExtractInstaller(archive, update);

        Assert.Equal("installer", File.ReadAllText(installer));
        // A wrong hash must make the download throw and leave no partial .download file beside the
        // kept archive.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update with { Sha256 = new string('0', 64) }));
        Assert.DoesNotContain(Directory.GetFiles(Path.GetDirectoryName(archive)!), path => path.EndsWith(".download", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Updater_RunsTheInstallerAndStartsTheAppOnlyWhenItSucceeds()
    {
        using TestEnvironment environment = new();
        string application = Script(environment, "app.sh", "touch \"$(dirname \"$0\")/app-started\"");
        string started = Path.Combine(environment.Root, "app-started");
        using Process running = Process.Start("sleep", "0.5");

        // The installer's exit code 3 becomes the updater's own, and the app is not started then.
        Assert.Equal(3, await RunUpdaterAsync(Script(environment, "failing.sh", "exit 3"), running.Id, application));
        Assert.True(running.HasExited);
        Assert.Equal(0, await RunUpdaterAsync(Script(environment, "setup.sh", "echo \"$@\" > \"$(dirname \"$0\")/arguments\""), running.Id, application));

        // The installer receives exactly the --silent-args value given on the command line.
        Assert.Equal("/VERYSILENT /NORESTART", File.ReadAllText(Path.Combine(environment.Root, "arguments")).Trim());
        // The app is started without waiting for it, so the marker file is polled for up to about
        // five seconds.
        for (int wait = 0; wait < 100 && !File.Exists(started); wait++) await Task.Delay(50);
        Assert.True(File.Exists(started));
    }

    private static async Task<int> RunUpdaterAsync(string installer, int processId, string application)
    {
        using Process updater = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "UsageMonitor.Updater.dll"),
            "--installer", installer, "--process-id", processId.ToString(), "--application", application, "--silent-args", "/VERYSILENT /NORESTART"]);
        await updater.WaitForExitAsync();
        return updater.ExitCode;
    }

    private static string Script(TestEnvironment environment, string name, string body)
    {
        string path = Path.Combine(environment.Root, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Sets the execute bit so the script can be run directly as a program.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static byte[] Package()
    {
        using MemoryStream stream = new();
        // Disposing the archive before ToArray writes its central directory; leaveOpen keeps the
        // stream readable afterwards.
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using StreamWriter writer = new(archive.CreateEntry("setup.exe").Open());
            writer.Write("installer");
        }
        return stream.ToArray();
    }

    /// <summary>
    /// With $$ single braces stay literal JSON, and double braces hold the interpolated values.
    /// </summary>
    private static string Manifest(string version, string platform, byte[] package) => $$"""
        {"product":"SS-USAGE","displayName":"SS USAGE","version":"{{version}}","channel":"stable","releasedAt":"2026-12-01T00:00:00Z",
         "notes":"","assets":[{"platform":"{{platform}}","file":"SS-USAGE-{{version}}.zip","installer":"setup.exe",
         "size":{{package.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(package))}}","silentArgs":"/S"}]}
        """;

    /// <summary>Serves fixed paths on 127.0.0.1 and points the update service at it.</summary>
    private sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, object> _files;

        public ReleaseServer(Dictionary<string, object> files)
        {
            _files = files;
            // Binding port 0 gets a free port from the OS; it is released so HttpListener can take
            // it.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            Environment.SetEnvironmentVariable("USAGE_MONITOR_RELEASE_HOST", Address);
            _ = ServeAsync();
        }

        public string Address { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener on Dispose makes this wait throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
                // Paths not in the table get an empty body and so a 404; string bodies are sent as
                // UTF-8 and byte arrays as they are.
                byte[] body = _files.TryGetValue(context.Request.Url!.AbsolutePath, out object? file)
                    ? file as byte[] ?? Encoding.UTF8.GetBytes((string)file)
                    : [];
                context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
