// Update helper that ApplicationUpdateService.LaunchInstaller starts from a temporary copy:
//   --installer P --process-id N --application A --silent-args S
// It waits for the app (process N) to end so its files can be replaced, runs the installer P with S, and
// starts the new app A only when the installer succeeded. Its exit code is the installer's.
using System.Diagnostics;

string? installer = null;
string? application = null;
string silentArguments = "";
int? processId = null;
for (int index = 0; index + 1 < args.Length; index += 2)
{
    string value = args[index + 1];
    switch (args[index])
    {
        case "--installer": installer = value; break;
        case "--application": application = value; break;
        case "--silent-args": silentArguments = value; break;
        case "--process-id": processId = int.TryParse(value, out int id) ? id : null; break;
    }
}
if (installer is null || application is null || processId is null)
{
    Console.Error.WriteLine("사용법: UsageMonitor.Updater --installer P --process-id N --application A --silent-args S");
    return 2;
}

try
{
    using Process running = Process.GetProcessById(processId.Value);
    running.WaitForExit(TimeSpan.FromSeconds(60));
}
catch (ArgumentException)
{
    // The app has already exited.
}

using Process setup = Process.Start(new ProcessStartInfo(installer, silentArguments) { UseShellExecute = false })
    ?? throw new InvalidOperationException("설치 프로그램을 실행할 수 없습니다.");
setup.WaitForExit();
if (setup.ExitCode == 0)
{
    Process.Start(new ProcessStartInfo(application)
    {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(application) ?? "",
    })?.Dispose();
}
return setup.ExitCode;
