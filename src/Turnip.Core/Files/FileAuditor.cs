using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Turnip.Core.Files;

/// <summary>
/// Compares a local folder with the server's checksum list for a package and fetches what differs.
/// The server holds, under {name}/{platform}/, a "checksums" list in sha256sum's format
/// ("&lt;sha256 in hex&gt;  &lt;relative path&gt;") and one "{relative path}.tar.gz" archive per file.
/// </summary>
public sealed class FileAuditor(HttpFileService fileService)
{
    private readonly List<string> discrepancies = [];

    /// <summary>
    /// The runtime identifier of this machine, e.g. "linux-x64", "osx-arm64" or "win-x64".
    /// </summary>
    public string Platform { get; } = RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// Keeps the listed files that are missing under directory or whose checksum differs, for
    /// <see cref="ProcessDiscrepancies"/>.
    /// </summary>
    public void ValidateChecksums(string directory, string name, string platform)
    {
        this.discrepancies.Clear();
        string list = fileService.GetText($"{name}/{platform}/checksums");

        foreach (string line in list.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
            string relativePath = parts[1];
            string localPath = Path.Combine(directory, relativePath);

            if (!File.Exists(localPath) || !parts[0].Equals(HashFile(localPath), StringComparison.OrdinalIgnoreCase))
                this.discrepancies.Add(relativePath);
        }
    }

    /// <summary>
    /// Fetches and unpacks into directory each file that <see cref="ValidateChecksums"/> kept;
    /// TarGzService creates directory when it is missing.
    /// </summary>
    public void ProcessDiscrepancies(string directory, string name, string platform)
    {
        foreach (string relativePath in this.discrepancies)
            fileService.DownloadAndExtract($"{name}/{platform}/{relativePath}.tar.gz", directory);

        this.discrepancies.Clear();
    }

    private static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
