/*
 * Mirrors a product's files from the SoftInstaller server into a local folder, file by file.
 * SyncProductAsync builds an HttpClient, with a bearer token when one is given.
 * SyncFolderRecursiveAsync then reports the local files of the wanted extensions to the server and
 * downloads, deletes or keeps each file as the returned plan says. The default server URL is read
 * once from a settings file, with a built-in fallback, and WriteSoftInstallerSettings writes a
 * file in the shape that reader parses.
 */
using System.Net.Http.Headers;
using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Installer;

public static class SoftInstallerSync
{
    /// <summary>
    /// This is evaluated once, when the type is first used. A later WriteSoftInstallerSettings call
    /// does not change it in the running process.
    /// </summary>
    public static readonly string DefaultBaseUrl = TryReadBaseUrlFromSettings() ?? "https://installer.example";
    public const string SettingsFileName = "softinstaller.settings.json";

    public static Task<IReadOnlyList<SyncPlanItem>> SyncWorkerPayloadAsync(
        string stagingDirectory,
        string baseUrl,
        TimeSpan? timeout,
        Action<string>? log,
        CancellationToken cancellationToken,
        string? bearerAccessToken = null)
    {
        // Worker payloads use the WindowsServer product with no host year and the wider worker
        // extension list.
        return SyncProductAsync(
            Product.WindowsServer,
            HostYear.None,
            stagingDirectory,
            baseUrl,
            WorkerExtensions,
            timeout,
            log,
            cancellationToken,
            bearerAccessToken);
    }

    public static async Task<IReadOnlyList<SyncPlanItem>> SyncProductAsync(
        Product product,
        HostYear hostYear,
        string targetDirectory,
        string baseUrl,
        IEnumerable<string>? fileExtensions,
        TimeSpan? timeout,
        Action<string>? log,
        CancellationToken cancellationToken,
        string? bearerAccessToken = null)
    {
        Directory.CreateDirectory(targetDirectory);
        // A null base falls back to the default. All trailing slashes are trimmed and exactly one
        // is added back, so relative request paths resolve under the base path instead of
        // replacing its last segment. For example, a base ending in /api// becomes one ending in
        // /api/.
        var normalizedBase = (baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/";
        log?.Invoke($"SoftInstaller sync: {normalizedBase} product={product} hostYear={hostYear} → {targetDirectory}");

        using var http = new HttpClient
        {
            BaseAddress = new Uri(normalizedBase),
            Timeout = timeout ?? TimeSpan.FromMinutes(30)
        };

        // The Authorization header is set only for a non-blank token. Otherwise requests go out
        // without it.
        if (!string.IsNullOrWhiteSpace(bearerAccessToken))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerAccessToken);
        }

        var client = new SoftInstallerApiClient(http);
        var applied = await SyncFolderRecursiveAsync(
            client,
            product,
            hostYear,
            targetDirectory,
            fileExtensions ?? PluginExtensions,
            cancellationToken);
        // The count covers every plan item, Keep items included, while only downloads are listed
        // by name.
        log?.Invoke($"SoftInstaller: применено {applied.Count} операций.");
        foreach (var item in applied.Where(i => i.Action == SyncAction.Download))
        {
            log?.Invoke($"  download {item.FileName}");
        }

        return applied;
    }

    public static void WriteSoftInstallerSettings(string directory, string baseUrl)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, SettingsFileName);
        // The trailing slash is dropped before the value is stored.
        var json = "{\r\n  \"baseUrl\": \"" + EscapeJson(baseUrl.TrimEnd('/')) + "\"\r\n}\r\n";
        File.WriteAllText(path, json);
    }

    public static string? TryReadBaseUrlFromSettings()
    {
        try
        {
            // The file next to the executable is checked before the one in the current directory,
            // and the first non-blank value wins.
            foreach (var candidate in new[]
                     {
                         Path.Combine(AppContext.BaseDirectory, SettingsFileName),
                         Path.Combine(Directory.GetCurrentDirectory(), SettingsFileName)
                     })
            {
                if (!File.Exists(candidate))
                    continue;

                var text = File.ReadAllText(candidate);
                // The value is read by text search, not by a JSON parser: find the key
                // case-insensitively, then the next colon, then the text between the next two
                // double quotes, trimmed. A candidate that lacks any of these is skipped. Any
                // exception ends the search and yields null.
                var marker = "\"baseUrl\"";
                var idx = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    continue;

                var colon = text.IndexOf(':', idx + marker.Length);
                if (colon < 0)
                    continue;

                var firstQuote = text.IndexOf('"', colon + 1);
                if (firstQuote < 0)
                    continue;

                var secondQuote = text.IndexOf('"', firstQuote + 1);
                if (secondQuote < 0)
                    continue;

                var value = text.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        catch
        {
            // игнорируем — упадём на defaults
        }

        return null;
    }

    private static string EscapeJson(string value)
    {
        // Backslashes are doubled before quotes are escaped. Escaping quotes first would let the
        // next step double the backslash just added before each quote.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private static async Task<IReadOnlyList<SyncPlanItem>> SyncFolderRecursiveAsync(
        SoftInstallerApiClient client,
        Product product,
        HostYear hostYear,
        string localDirectory,
        IEnumerable<string> fileExtensions,
        CancellationToken cancellationToken)
    {
        // Extensions match case-insensitively, and a leading dot is added where missing, so dll
        // and .DLL end up as one entry.
        var extensions = new HashSet<string>(fileExtensions, StringComparer.OrdinalIgnoreCase);
        foreach (var ext in extensions.ToArray())
        {
            if (!ext.StartsWith(".", StringComparison.Ordinal))
            {
                extensions.Remove(ext);
                extensions.Add("." + ext);
            }
        }

        // Path.GetExtension returns only the last extension, so a file such as app.deps.json is
        // matched through .json. Files of other extensions are left out of the manifest, so the
        // plan is built without them.
        var localEntries = Directory.EnumerateFiles(localDirectory, "*", SearchOption.AllDirectories)
            .Where(path => extensions.Contains(Path.GetExtension(path)))
            .Select(path => new FileManifestEntry(
                WorkerManifestRelativePath.FromLocalFile(localDirectory, path),
                new FileInfo(path).Length,
                FileSyncPlanner.NormalizeUtc(File.GetLastWriteTimeUtc(path))))
            .ToArray();

        // The server builds the plan from this manifest, which gives each file's relative path,
        // size and normalized UTC write time.
        var plan = await client.BuildSyncPlanAsync(product, hostYear, localEntries, cancellationToken);
        var applied = new List<SyncPlanItem>();

        foreach (var item in plan)
        {
            // The server-supplied name goes through Normalize, so a name with . or .. segments or
            // invalid characters throws before that item is applied. Items already applied stay
            // applied.
            var localPath = WorkerManifestRelativePath.ToLocalPath(localDirectory, item.FileName);

            switch (item.Action)
            {
                case SyncAction.Download:
                    await client.DownloadFileAsync(
                        product,
                        hostYear,
                        item.FileName,
                        localPath,
                        item.ServerLastWriteTimeUtc,
                        cancellationToken);
                    break;
                case SyncAction.Delete:
                    if (File.Exists(localPath))
                        File.Delete(localPath);
                    break;
                case SyncAction.Keep:
                    break;
            }

            // Every item is recorded, including Keep and any action the switch does not handle.
            applied.Add(item);
        }

        return applied;
    }

    private static readonly string[] WorkerExtensions =
    {
        ".ps1",
        ".json",
        ".dll",
        ".exe",
        ".config",
        ".deps.json",
        ".runtimeconfig.json",
        ".pdb",
        ".xml"
    };

    private static readonly string[] PluginExtensions =
    {
        ".dll",
        ".exe",
        ".json",
        ".config",
        ".pdb",
        ".xml"
    };
}
