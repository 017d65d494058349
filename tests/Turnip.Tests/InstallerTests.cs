using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ClientInstaller.Installers;
using Turnip.Core;
using Turnip.Core.Files;
using Xunit;

namespace Turnip.Tests;

/// <summary>
/// Runs the installer against the download server's stand-in (stubs/ClientDownloads), with the
/// desktop entry and xdg-mime's settings in a temp folder.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder, removed in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("turnip-").FullName;

    public InstallerTests()
    {
        // These variables are process-wide. The assembly turns off test parallelization, so no
        // other test runs while they are set.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(_root, recursive: true);
    }

    private string InstallDirectory => Path.Combine(_root, "Dorvovex");

    private LinuxClientInstaller Installer(string host, out FileAuditor auditor)
    {
        auditor = new FileAuditor(new HttpFileService(host, new TarGzService()));
        var context = new InstallContext("skrm", InstallDirectory, Path.Combine(InstallDirectory, "dorvovex-client"),
            ".skrm", "application/x-skrm-replay", "Dorvovex.Replay", "Dorvovex Replay");
        return new LinuxClientInstaller(context, auditor);
    }

    private static string FreeUrl()
    {
        // Port 0 makes the OS pick a free port. It is released so the server can bind it, and
        // another process may take it first.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private static string Run(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.RedirectStandardInput = true;
        using var process = Process.Start(start)!;
        // Closing stdin gives a child that reads input end of input at once, instead of leaving it
        // waiting.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Install_RegistersTheHandlerAndFetchesOnlyMissingOrChangedFiles()
    {
        var url = FreeUrl();
        var installer = Installer(url, out var auditor);
        // The served layout is {name}/{platform}, here with name "client" and the installer's own
        // platform.
        var served = Path.Combine(_root, "served", "client", auditor.Platform);
        Directory.CreateDirectory(Path.Combine(served, "data"));
        File.WriteAllBytes(Path.Combine(served, "dorvovex-client"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        File.WriteAllText(Path.Combine(served, "data", "assets.bin"), "assets");
        File.WriteAllText(Path.Combine(served, "readme.txt"), "readme");
        using var server = new ClientDownloadsServer(Path.Combine(_root, "served"), url);
        server.Start();

        installer.Install();

        foreach (var file in new[] { "dorvovex-client", "data/assets.bin", "readme.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, file)), File.ReadAllBytes(Path.Combine(InstallDirectory, file)));
        Assert.Contains("MimeType=x-scheme-handler/skrm;", File.ReadAllText(Path.Combine(_root, "data", "applications", "skrm.desktop")));
        Assert.Equal("skrm.desktop", Run(new ProcessStartInfo("xdg-mime", ["query", "default", "x-scheme-handler/skrm"])).Trim());

        var unchanged = Path.Combine(InstallDirectory, "readme.txt");
        var earlier = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // If the second Install leaves this time in place, it has not rewritten the unchanged
        // file.
        File.SetLastWriteTimeUtc(unchanged, earlier);
        File.WriteAllText(Path.Combine(InstallDirectory, "data", "assets.bin"), "changed");
        // A file the server does not list must survive the second Install.
        File.WriteAllText(Path.Combine(InstallDirectory, "settings.ini"), "mine");

        installer.Install();

        Assert.Equal("assets", File.ReadAllText(Path.Combine(InstallDirectory, "data", "assets.bin")));
        Assert.Equal(earlier, File.GetLastWriteTimeUtc(unchanged));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(InstallDirectory, "settings.ini")));
    }

    [Fact]
    public void Install_ThrowsWhenTheServerDoesNotAnswerOrAnswers404()
    {
        var url = FreeUrl();
        // Nothing listens on the free port yet, so the request fails to connect.
        Assert.Throws<HttpRequestException>(() => Installer(url, out _).Install());

        // _root holds no client folder, so the server answers 404.
        using var server = new ClientDownloadsServer(_root, url);
        server.Start();
        var error = Assert.Throws<HttpRequestException>(() => Installer(url, out _).Install());
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public void Program_LogsAFailureAsOneErrorLineThenAsksForAKey()
    {
        // This runs the built installer in its own process against a port with no server, so it
        // fails at once.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ClientInstaller.dll")]) { WorkingDirectory = _root };
        start.Environment["CLIENT_DOWNLOADS_HOST"] = FreeUrl();

        var lines = Run(start).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        Assert.Equal(2, lines.Length);
        Assert.Contains(" [ERROR] [seq:1] ", lines[0]);
        Assert.EndsWith(" [INFORMATION] [seq:2] Press any key...", lines[1]);
    }
}
