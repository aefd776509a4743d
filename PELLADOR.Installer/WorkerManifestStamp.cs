/*
 * Fetches the WindowsServer manifest for host year None, optionally with a bearer token, and
 * overwrites worker-manifest.json in the install root with it as indented camelCase JSON.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Installer;

/// <summary>
/// Records which Worker payload is installed: the server's WindowsServer manifest, saved as
/// worker-manifest.json in the install root.
/// </summary>
public static class WorkerManifestStamp
{
    public const string FileName = "worker-manifest.json";

    public static async Task WriteFromSoftInstallerAsync(
        string installRoot,
        string baseUrl,
        Action<string>? log,
        CancellationToken cancellationToken,
        string? accessToken = null)
    {
        // The added "/" keeps the whole base path when the client resolves relative request paths;
        // without it the last path segment would be replaced.
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        if (!string.IsNullOrWhiteSpace(accessToken))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var manifest = await new SoftInstallerApiClient(http).GetManifestAsync(Product.WindowsServer, HostYear.None, cancellationToken);
        var path = Path.Combine(installRoot, FileName);
        // The install root must already exist, since WriteAllTextAsync does not create folders.
        await File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }),
            cancellationToken);
        log?.Invoke($"Записан {path}");
    }
}
