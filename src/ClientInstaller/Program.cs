/*
 * Sets up console-only logging and builds a file auditor backed by an HTTP download host. The
 * first letter of the auditor's platform picks the matching installer, which installs into a
 * folder under the current directory. Install errors are logged rather than rethrown, and the
 * console then waits for a key before exiting.
 */
using ClientInstaller.Installers;
using Turnip.Core;
using Turnip.Core.Files;
using Turnip.Logging;

namespace ClientInstaller;

internal class Program {
	static void Main(string[] args)
	{
		LogPipelineOptions options = new()
		{
			Format = LogOutputFormat.PlainText,
			Config = LogConfig.FromEnvironment()
		};

		// Clearing first leaves the console as the only sink, whatever the defaults held.
		options.Sinks.Clear();
		options.Sinks.Add(LogSinkKind.Console);

		Turnip.Logging.Logger.Configure(LogPipelineBuilder.Build(options));
		
		// CLIENT_DOWNLOADS_HOST, when set, points the installer at another download server.
		string host = Environment.GetEnvironmentVariable("CLIENT_DOWNLOADS_HOST") ?? "https://client-downloads.example";
		HttpFileService fileService = new(host, new TarGzService());
		FileAuditor auditor = new(fileService);

		// Only the first character of the platform string picks the installer and the executable
		// extension; an empty platform string would throw here.
		char nativePlatform = auditor.Platform[0];
		string installDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Dorvovex");
		const string protocol = "skrm";
		string clientFilename = "dorvovex-client" + GetExecutableExtension(nativePlatform);
		InstallContext installContext = new(
			protocol,
			installDirectory,
			Path.Combine(installDirectory, clientFilename),
			".skrm",
			"application/x-skrm-replay",
			"Dorvovex.Replay",
			"Dorvovex Replay");

		IClientInstaller installer = nativePlatform switch
		{
		    'l' => new LinuxClientInstaller(installContext, auditor),
		    'o' => new OsxClientInstaller(installContext, auditor),
		    'w' => new WindowsClientInstaller(installContext, auditor),
			_ => throw new PlatformNotSupportedException($"Unsupported OS -- {auditor.Platform} -- {auditor.Platform[0]}")
		};

		try
		{
			installer.Install();
		}
		catch (Exception e)
		{
			// Only the message is logged, so the stack trace is lost.
			Turnip.Logging.Logger.Error(e.Message);
		}

		Turnip.Logging.Logger.Information("Press any key...");
		Console.ReadKey();
		
		return;

		// Only 'w' gets the .exe suffix; every other platform letter gets none.
		static string GetExecutableExtension(char platform)
		{
		    return platform is 'w'
		        ? ".exe"
		        : string.Empty;
		}
	}
}
