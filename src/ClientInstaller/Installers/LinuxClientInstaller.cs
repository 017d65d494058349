/*
 * Registers the install's protocol on Linux by passing only the protocol name to the shared
 * registrar.
 */
using Turnip.Core;
using Turnip.Core.Files;

namespace ClientInstaller.Installers;

public sealed class LinuxClientInstaller(InstallContext context, FileAuditor auditor)
    : ClientInstallerBase(context, auditor)
{
    protected override void RegisterProtocol()
    {
        CustomProtocolRegistrar.Linux(this.Context.Protocol);
    }
}
