// Stand-in for the SoftInstaller update server (the real one is not in this repository): only the
// endpoints that SoftInstallerApiClient calls, with files kept on disk under --root. It also stands
// in for the licence server's token endpoint, which always refuses: the licence check stays in force.
using System.Globalization;
using System.Text.Json.Serialization;
using SoftInstaller.Shared;

// Build maps the routes without starting the app, so a caller can start it on an address of its
// own; run as a program, it starts and blocks here.
SoftInstallerServer.Build(args).Run();

public static class SoftInstallerServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        var root = Path.GetFullPath(app.Configuration["root"] ?? "softinstaller-files");
        const string prefix = "api/products/{product}/{hostYear}";

        app.MapGet(prefix + "/manifest", (Product product, HostYear hostYear) =>
            Results.Ok(new { product, hostYear, files = List(root, product, hostYear) }));

        app.MapPost(prefix + "/sync-plan", (Product product, HostYear hostYear, FileManifestEntry[] localFiles) =>
            Results.Ok(new { product, hostYear, plan = FileSyncPlanner.Build(List(root, product, hostYear), localFiles) }));

        app.MapGet(prefix + "/files/{fileName}", (Product product, HostYear hostYear, string fileName) =>
        {
            var path = FilePath(root, product, hostYear, fileName);
            if (path is null) return Results.BadRequest();
            return File.Exists(path)
                ? Results.File(path, "application/octet-stream", lastModified: File.GetLastWriteTimeUtc(path))
                : Results.NotFound();
        });

        app.MapPut(prefix + "/files/{fileName}", async (Product product, HostYear hostYear, string fileName, HttpRequest request) =>
        {
            var path = FilePath(root, product, hostYear, fileName);
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (path is null || file is null) return Results.BadRequest();

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var target = File.Create(path))
            {
                await file.CopyToAsync(target);
            }

            if (DateTimeOffset.TryParse(form["lastWriteTimeUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
                File.SetLastWriteTimeUtc(path, time.UtcDateTime);
            return Results.Ok();
        });

        app.MapDelete(prefix + "/files/{fileName}", (Product product, HostYear hostYear, string fileName) =>
        {
            var path = FilePath(root, product, hostYear, fileName);
            if (path is null) return Results.BadRequest();
            File.Delete(path);
            return Results.Ok();
        });

        // Every call gets this 401 answer whatever the realm or credentials, unlike Keycloak,
        // which issues tokens for valid ones.
        app.MapPost("/realms/{realm}/protocol/openid-connect/token", () => Results.Json(
            new { error = "invalid_grant", error_description = "Stand-in licence server: every login is refused." },
            statusCode: StatusCodes.Status401Unauthorized));

        return app;
    }

    private static List<FileManifestEntry> List(string root, Product product, HostYear hostYear)
    {
        var folder = Path.Combine(root, product.ToString(), hostYear.ToString());
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(path => new FileManifestEntry(
                Path.GetRelativePath(folder, path).Replace('\\', '/'),
                new FileInfo(path).Length,
                new DateTimeOffset(File.GetLastWriteTimeUtc(path))))
            .ToList();
    }

    /// <summary>
    /// The name arrives with "/" still escaped; null for a name with empty, "." or ".." segments.
    /// </summary>
    private static string? FilePath(string root, Product product, HostYear hostYear, string fileName)
    {
        var segments = Uri.UnescapeDataString(fileName).Split('/', '\\');
        if (segments.Any(s => s is "" or "." or ".."))
            return null;
        return Path.Combine([root, product.ToString(), hostYear.ToString(), .. segments]);
    }
}
