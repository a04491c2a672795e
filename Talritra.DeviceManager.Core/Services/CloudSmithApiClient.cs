/*
 * Fetches package records for a set of target names from a package index and deserializes the JSON
 * reply. The relative path relies on the injected HttpClient having a base address.
 */
using Talritra.DeviceManager.Interface.Model;
using System.Text.Json;

namespace Talritra.DeviceManager.Core.Services;

public class CloudSmithApiClient(HttpClient httpClient) : ICloudSmithApiClient
{
    private readonly HttpClient _httpClient = httpClient;

    public async Task<IEnumerable<NanoFrameworkPackage>> GetNanoFrameworkVersions(IEnumerable<string> targets)
    {
        // For targets A and B this yields "name:A OR name:B"; an empty sequence yields an empty
        // query.
        var queryChunk = string.Join(" OR ", targets.Select(name => "name:" + name));

        // Only the first page of up to 100 results is requested.
        var response = await _httpClient.GetAsync("v1/packages/net-nanoframework/nanoframework-images/?page_size=100&q=" + Uri.EscapeDataString(queryChunk));
        response.EnsureSuccessStatusCode();
        // Camel-case naming maps JSON keys onto PascalCase properties.
        return JsonSerializer.Deserialize<IEnumerable<NanoFrameworkPackage>>(await response.Content.ReadAsStringAsync(),
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
    }
}
