/*
 * Reads firmware version records from a service addressed by the injected HttpClient's base
 * address, either the full list or one entry by version. Both calls throw on a non-success status
 * before parsing the camel-case JSON body.
 */
using Talritra.DeviceManager.Interface.Model;
using System.Text.Json;

namespace Talritra.DeviceManager.Core.Services;

public class DeviceManagerApiClient(HttpClient httpClient) : IDeviceManagerApiClient
{
    private readonly HttpClient _httpClient = httpClient;

    public async Task<IEnumerable<FirmwareInfo>> GetFirmwareVersions()
    {
        var response = await _httpClient.GetAsync("firmwareversions");
        response.EnsureSuccessStatusCode();
        // A JSON body of null deserializes to null rather than throwing.
        return JsonSerializer.Deserialize<IEnumerable<FirmwareInfo>>(await response.Content.ReadAsStringAsync(),
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
    }

    public async Task<FirmwareInfo> GetFirmwareVersion(Version version)
    {
        // new Version(1, 2, 3) formats as 1.2.3, giving the path firmwareversions/1.2.3.
        var response = await _httpClient.GetAsync($"firmwareversions/{version}");
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<FirmwareInfo>(await response.Content.ReadAsStringAsync(),
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
    }
}
