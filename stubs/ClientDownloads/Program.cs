// Stand-in for the client download server (https://client-downloads.example), which can't be had
// here. It serves a folder laid out as {name}/{platform}/<files> on a loopback URL:
//   GET {name}/{platform}/checksums                   one "<sha256 in hex>  <relative path>" line a file
//   GET {name}/{platform}/{relative path}.tar.gz      a gzip'd tar holding that one file
// Anything else is a 404. Usage: ClientDownloads <folder> <url, e.g. http://127.0.0.1:5080/>
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: ClientDownloads <folder> <url, e.g. http://127.0.0.1:5080/>");
    return 2;
}

using ClientDownloadsServer server = new(args[0], args[1]);
server.Start();
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {args[1]}; Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
return 0;

/// <summary>
/// Answers the download server's two kinds of request from a folder, on a background thread.
/// </summary>
public sealed class ClientDownloadsServer : IDisposable
{
    private readonly string root;
    private readonly HttpListener listener = new();

    public ClientDownloadsServer(string root, string url)
    {
        this.root = Path.GetFullPath(root);
        this.listener.Prefixes.Add(url.TrimEnd('/') + "/");
    }

    public void Start()
    {
        this.listener.Start();
        new Thread(this.Serve) { IsBackground = true }.Start();
    }

    public void Dispose() => this.listener.Close();

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = this.listener.GetContext();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).Trim('/');
            byte[]? body = this.Answer(path);
            Console.WriteLine($"GET /{path} {(body is null ? 404 : 200)}");

            using HttpListenerResponse response = context.Response;
            response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
                response.OutputStream.Write(body);
        }
    }

    private byte[]? Answer(string path)
    {
        string[] parts = path.Split('/', 3);
        if (parts.Length < 3)
            return null;

        string folder = Path.Combine(this.root, parts[0], parts[1]);
        if (!Directory.Exists(folder))
            return null;

        if (parts[2] == "checksums")
        {
            StringBuilder list = new();
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order())
            {
                string hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
                list.Append($"{hash}  {Path.GetRelativePath(folder, file).Replace('\\', '/')}\n");
            }

            return Encoding.UTF8.GetBytes(list.ToString());
        }

        string relativePath = parts[2].EndsWith(".tar.gz") ? parts[2][..^".tar.gz".Length] : string.Empty;
        if (!File.Exists(Path.Combine(folder, relativePath)))
            return null;

        using MemoryStream archive = new();
        using (GZipStream gzip = new(archive, CompressionLevel.Optimal, leaveOpen: true))
        using (TarWriter tar = new(gzip))
            tar.WriteEntry(Path.Combine(folder, relativePath), relativePath);

        return archive.ToArray();
    }
}
