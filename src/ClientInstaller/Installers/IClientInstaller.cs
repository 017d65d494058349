/*
 * The single entry point the program calls to run an install.
 */
namespace ClientInstaller.Installers;

public interface IClientInstaller
{
    void Install();
}
