// Stand-in for the real patch server, for running and testing the launcher on this machine.
// It serves one folder (--root) at the --urls address:
//   GET /manifest.json  the manifest PatchService reads, computed at each request from <root>/files/
//   anything else       the folder's own files (announcements.json, files/<path>), with HTTP Range
// and answers 404 for what the folder lacks.
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var root = Path.GetFullPath(builder.Configuration["root"] ?? throw new ArgumentException("--root <folder> is required"));
var filesDir = Path.Combine(root, "files");
var app = builder.Build();

app.MapGet("/manifest.json", () =>
{
    if (!Directory.Exists(filesDir)) return Results.NotFound();
    var files = Directory.EnumerateFiles(filesDir, "*", SearchOption.AllDirectories)
        .Order(StringComparer.Ordinal)
        .Select(f => new
        {
            path = Path.GetRelativePath(filesDir, f).Replace(Path.DirectorySeparatorChar, '/'),
            size = new FileInfo(f).Length,
            md5 = Md5Of(f),
        })
        .ToList();
    var newest = files.Count == 0 ? DateTime.UtcNow : files.Max(f => File.GetLastWriteTimeUtc(Path.Combine(filesDir, f.path)));
    return Results.Json(new { version = newest.ToString("yyyy.MM.dd.HHmmss"), generated = DateTime.UtcNow.ToString("o"), files });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

app.Run();

static string Md5Of(string path)
{
    using var fs = File.OpenRead(path);
    return Convert.ToHexString(MD5.HashData(fs)).ToLowerInvariant();
}
