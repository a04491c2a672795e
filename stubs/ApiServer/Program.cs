// Stand-in for the Talritra device manager API (catalogue and firmware downloads) and the
// Cloudsmith package API (published nanoFramework runtime versions). It answers from the files in
// data/ beside it and listens where --urls says (loopback only).
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.Combine(builder.Environment.ContentRootPath, "data");

List<T> Read<T>(string file) =>
    JsonSerializer.Deserialize<List<T>>(File.ReadAllText(Path.Combine(data, file)), JsonSerializerOptions.Web)!;

// A relative download URL is answered as an absolute one on this server's own address.
IEnumerable<Firmware> Catalogue(HttpRequest request) => Read<Firmware>("firmwareversions.json").Select(f =>
    f with { DownloadUrl = new Uri(new Uri($"{request.Scheme}://{request.Host}/"), f.DownloadUrl).ToString() });

app.MapGet("/firmwareversions", (HttpRequest request) => Catalogue(request));

// An unknown version is answered with a null body, as the device manager client expects.
app.MapGet("/firmwareversions/{version}", (string version, HttpRequest request) =>
    Results.Content(JsonSerializer.Serialize(Catalogue(request).FirstOrDefault(f => f.AppVersion == version),
        JsonSerializerOptions.Web), "application/json"));

// q reads "name:A OR name:B"; at most page_size matches are returned.
app.MapGet("/v1/packages/net-nanoframework/nanoframework-images/", (int page_size, string q) =>
{
    var names = q.Split(" OR ").Select(term => term.Trim().Split(':', 2)[^1]).ToHashSet();
    return Read<Package>("packages.json").Where(p => names.Contains(p.Name)).Take(page_size);
});

app.MapGet("/files/{name}.zip", (string name) =>
{
    var folder = Path.Combine(data, "files", name);
    if (!Directory.Exists(folder))
    {
        return Results.NotFound();
    }

    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip);
    zip.Position = 0;
    return Results.Stream(zip, "application/zip");
});

app.Run();

record Firmware(string TargetName, string NanoFrameworkVersion, string AppVersion, string FileName, string DownloadUrl);

record Package(string Name, string Version);
