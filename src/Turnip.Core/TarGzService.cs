using System.Formats.Tar;
using System.IO.Compression;

namespace Turnip.Core;

/// <summary>
/// Unpacks gzip'd tar archives.
/// </summary>
public sealed class TarGzService
{
    /// <summary>
    /// Unpacks every entry of the archive under directory, replacing files that are already there.
    /// </summary>
    public void Extract(Stream archive, string directory)
    {
        Directory.CreateDirectory(directory);
        using GZipStream tar = new(archive, CompressionMode.Decompress);
        TarFile.ExtractToDirectory(tar, directory, overwriteFiles: true);
    }
}
