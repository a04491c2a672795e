/*
 * Streams a remote file to a local path, creating or overwriting it only after a success status.
 */
namespace Talritra.DeviceManager.Core.Services;

public class FirmwareDownloader(HttpClient httpClient) : IFirmwareDownloader
{
    private readonly HttpClient _httpClient = httpClient;

    public async Task DownloadFile(Uri url, string localFilePath)
    {
        // Completing on headers lets the body stream to disk instead of buffering in memory.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(localFilePath);

        await response.Content.CopyToAsync(file);
        file.Close();
    }
}
