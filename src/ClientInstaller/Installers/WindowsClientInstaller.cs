/*
 * Registers the protocol on Windows, passing the client executable's full path along with the
 * protocol name.
 */
using Turnip.Core;
using Turnip.Core.Files;

namespace ClientInstaller.Installers;

public sealed class WindowsClientInstaller(InstallContext context, FileAuditor auditor) 
    : ClientInstallerBase(context, auditor)
{
    protected override void RegisterProtocol()
    {
        CustomProtocolRegistrar.Windows(this.Context.Protocol, this.Context.ClientPath);
    }
}
