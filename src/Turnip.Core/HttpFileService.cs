namespace Turnip.Core;

/// <summary>
/// Reads files from the download server, given paths relative to its host.
/// </summary>
public sealed class HttpFileService
{
    private readonly HttpClient client;
    private readonly TarGzService tarGzService;

    public HttpFileService(string host, TarGzService tarGzService)
    {
        this.client = new HttpClient { BaseAddress = new Uri(host.TrimEnd('/') + "/") };
        this.tarGzService = tarGzService;
    }

    /// <summary>
    /// Returns the text of the file at path. A failed request throws.
    /// </summary>
    public string GetText(string path)
    {
        using HttpResponseMessage response = this.Get(path);
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Fetches the .tar.gz archive at path and unpacks it under directory. A failed request throws.
    /// </summary>
    public void DownloadAndExtract(string path, string directory)
    {
        using HttpResponseMessage response = this.Get(path);
        using Stream archive = response.Content.ReadAsStream();
        this.tarGzService.Extract(archive, directory);
    }

    private HttpResponseMessage Get(string path)
    {
        HttpResponseMessage response = this.client.Send(new HttpRequestMessage(HttpMethod.Get, path));
        return response.EnsureSuccessStatusCode();
    }
}
