// Stands in for the cloud servers the app calls: zone export/import, device firmware list and images, help search.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Syrivan.Cloud.Api.Models;

// Arguments: --port N (default 5080), --data FOLDER (default data; dotnet run starts in the project folder).
var builder = WebApplication.CreateBuilder(args);
// The app reads the models' own property names (Token, Secret, ManufacturerId, ...).
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
string data = Path.GetFullPath(builder.Configuration["data"] ?? "data");
string exports = Path.Combine(data, "exports");
var jsonWithComments = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
// The firmware routes answer "not found" with a short message that is not hex: the app's version query fails on it instead of reading 0.
var noFirmware = Results.NotFound("No firmware");

// Zone export: a multipart/mixed body whose one part is the zone's SQLite file; it is kept as exports/{token}.zdb.
app.MapPost("/v1/exports", async (HttpRequest request) =>
{
    string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
    MultipartSection part = await new MultipartReader(boundary, request.Body).ReadNextSectionAsync();
    string token = RandomNumberGenerator.GetString(Constants.ExportTokenCharSet, Constants.ExportTokenLength);
    Directory.CreateDirectory(exports);
    using (FileStream file = File.Create(Path.Combine(exports, token + ".zdb")))
    {
        await part.Body.CopyToAsync(file);
    }
    return Results.Ok(new ExportResult { Token = token, Secret = RandomNumberGenerator.GetString(Constants.ExportTokenCharSet, Constants.ExportSecretLength) });
});
app.MapGet("/v1/exports/{token}", (string token) =>
{
    string path = Path.Combine(exports, token + ".zdb");
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

// Firmware types a device may take: devices.json maps the device id (x8) to them; "*" answers every other device.
app.MapGet("/v1/device/{id}/firmware", (string id) =>
{
    var devices = JsonSerializer.Deserialize<Dictionary<string, DeviceFirmwareInfo[]>>(File.ReadAllText(Path.Combine(data, "devices.json")), jsonWithComments);
    var types = devices.GetValueOrDefault(id) ?? devices.GetValueOrDefault("*");
    return types == null ? noFirmware : Results.Ok(types);
});

// Firmware images: firmware/{manufacturer:x4}/{product:x4}/{profile:x4}/{version:x8}.hex, a comment line, then the image in hex.
// The image's first 4 bytes hold its version (uint, little-endian): the simulated device takes that version after the OTA.
// The newest is the highest version as it reads: the file name's bytes in reverse are its ASCII text ("31302e31" is "1.01").
app.MapGet("/v2/firmware/{manufacturer}/{product}/{profile}", (string manufacturer, string product, string profile) =>
{
    string folder = Path.Combine(data, "firmware", manufacturer, product, profile);
    string newest = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.hex").Select(Path.GetFileNameWithoutExtension)
        .MaxBy(name => Version.Parse(new string(Convert.FromHexString(name).Select(b => (char)b).Reverse().ToArray()))) : null;
    return newest == null ? noFirmware : Results.Json(newest);
});
Func<string, string, string, string, IResult> image = (manufacturer, product, profile, version) =>
{
    string path = Path.Combine(data, "firmware", manufacturer, product, profile, version + ".hex");
    return File.Exists(path) ? Results.Bytes(Convert.FromHexString(string.Concat(File.ReadLines(path).Skip(1))), "application/octet-stream") : noFirmware;
};
app.MapGet("/v2/firmware/{manufacturer}/{product}/{profile}/{version}", image);
// The image for one device: the stand-in has no per-device encryption and serves the same image.
app.MapGet("/v2/firmware/{manufacturer}/{product}/{profile}/{version}/{deviceId}/{nonce}", image);

// Help search: help/{id}.txt, a comment line, the title, then the text; the keyword is the CQL's text ~ "..." (backslash-escaped).
app.MapGet("/rest/api/content/search", (HttpRequest request, string cql, int limit) =>
{
    string keyword = Regex.Replace(Regex.Match(cql, @"text ~ ""((?:[^""\\]|\\.)*)""").Groups[1].Value, @"\\(.)", "$1");
    string site = $"{request.Scheme}://{request.Host}";
    var results = Directory.GetFiles(Path.Combine(data, "help"), "*.txt")
        .Select(path => (Id: int.Parse(Path.GetFileNameWithoutExtension(path)), Lines: File.ReadAllLines(path).Skip(1).ToArray()))
        .Where(article => string.Join("\n", article.Lines).Contains(keyword, StringComparison.OrdinalIgnoreCase))
        .OrderBy(article => article.Id)
        .Take(limit)
        .Select(article => new { id = article.Id, type = "page", status = "current", title = article.Lines[0], _links = new { webui = $"/help/{article.Id}", self = $"{site}/rest/api/content/{article.Id}" } })
        .ToList();
    return Results.Ok(new { results, start = 0, limit, size = results.Count, _links = new { @base = site, context = "" } });
});

app.Run("http://127.0.0.1:" + (builder.Configuration["port"] ?? "5080"));
