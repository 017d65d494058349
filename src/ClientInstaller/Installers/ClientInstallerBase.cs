/*
 * Installs the client in two fixed steps. A subclass first registers the custom URL protocol.
 * Shared code then validates the install directory's files against checksums for the auditor's
 * platform and processes any discrepancies.
 */
using Turnip.Logging;

namespace ClientInstaller.Installers;

public abstract class ClientInstallerBase : IClientInstaller
{
    protected ClientInstallerBase(InstallContext context, Turnip.Core.Files.FileAuditor auditor)
    {
        this.Context = context;
        this.Auditor = auditor;
    }
    
    protected abstract void RegisterProtocol();

    protected InstallContext Context { get; }
    protected Turnip.Core.Files.FileAuditor Auditor { get; }

    public void Install()
    {
        // Protocol registration runs first, so if it throws, no files are checked.
        this.RegisterProtocol();
        this.InstallFiles();
    }

    protected void InstallFiles()
    {
        string directory = this.Context.InstallDirectory;

        this.Auditor.ValidateChecksums(directory, "client", this.Auditor.Platform);
        this.Auditor.ProcessDiscrepancies(directory, "client", this.Auditor.Platform);

        Logger.Information("Install completed.");
    }
}
