/*
 * Registers the install's protocol on macOS by passing only the protocol name to the registrar.
 */
using Turnip.Core;
using Turnip.Core.Files;

namespace ClientInstaller.Installers;

public sealed class OsxClientInstaller(InstallContext context, FileAuditor auditor) 
    : ClientInstallerBase(context, auditor)
{
    protected override void RegisterProtocol()
    {
        CustomProtocolRegistrar.Osx(this.Context.Protocol);
    }
}
