/*
 * Holds immutable settings for one install, built once by the program and handed to each
 * installer.
 */
namespace ClientInstaller.Installers;

public sealed class InstallContext(
    string protocol,
    string installDirectory,
    string clientPath,
    string replayExtension,
    string replayMimeType,
    string replayProgId,
    string replayDisplayName)
{
    private readonly string replayExtension = replayExtension;
    private readonly string replayMimeType = replayMimeType;
    private readonly string replayProgId = replayProgId;
    private readonly string replayDisplayName = replayDisplayName;

    /// <summary>
    /// Protocol, install directory and client path are the only values installers can read from
    /// this context.
    /// </summary>
    public string Protocol { get; } = protocol;
    public string InstallDirectory { get; } = installDirectory;
    public string ClientPath { get; } = clientPath;
}
