// Stand-in, not the product's update server: answers /api/update/check from the packages folder
// (product-version.zip, the sha-256 computed from the file) and serves the package itself.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Melromex.StandIn;

public static class UpdateRoutes
{
    public static void Map(WebApplication app, string packagesDir)
    {
        app.MapGet("/api/update/check", (string product, string version) =>
        {
            var newest = Packages(packagesDir, product)
                .Where(p => p.Version > Version.Parse(version))
                .OrderByDescending(p => p.Version).FirstOrDefault();
            if (newest.Path is null) return Results.Json(new { hasUpdate = false });
            using var file = File.OpenRead(newest.Path);
            return Results.Json(new
            {
                hasUpdate = true,
                version = newest.Version.ToString(),
                changelog = $"{product} {newest.Version}",
                downloadUrl = "/api/update/download/" + Path.GetFileName(newest.Path),
                checksum = Convert.ToHexStringLower(SHA256.HashData(file)),
                mandatory = false,
            });
        });
        app.MapGet("/api/update/download/{file}", (HttpContext c, string file) =>
        {
            // Packages are served over https only, as the client takes them.
            if (!c.Request.IsHttps) return Results.StatusCode(403);
            var path = Path.Combine(packagesDir, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/zip") : Results.NotFound();
        });
    }

    static IEnumerable<(Version Version, string Path)> Packages(string dir, string product)
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var path in Directory.GetFiles(dir, product + "-*.zip"))
        {
            var name = Path.GetFileNameWithoutExtension(path)[(product.Length + 1)..];
            if (Version.TryParse(name, out var v)) yield return (v, path);
        }
    }
}
