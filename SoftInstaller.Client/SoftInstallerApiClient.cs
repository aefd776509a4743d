/*
 * Wraps the server's per-product, per-host-year file API and builds folder sync and publish on top
 * of it. SyncFolderAsync lists matching local files with their size and normalized UTC write time
 * and posts them to get a sync plan. It then applies each plan item by downloading, deleting or
 * keeping the local file. PublishFolderAsync uploads each matching file one at a time. Every route
 * is relative, so the injected HttpClient needs a base address, and every non-success response
 * throws through EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoftInstaller.Shared;

namespace SoftInstaller.Client;

public sealed class SoftInstallerApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the string enum
    /// converter sends enum values such as SyncAction by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Used when a caller passes no extension list; matching against these is case-insensitive
    /// through ToExtensionSet.
    /// </summary>
    private static readonly string[] DefaultExtensions = [".dll", ".exe", ".json", ".config"];

    private readonly HttpClient _httpClient;

    public SoftInstallerApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Product and hostYear go into the path through their string form; a body that is the JSON
    /// literal null yields null.
    /// </summary>
    public Task<ProductManifestDto?> GetManifestAsync(Product product, HostYear hostYear, CancellationToken cancellationToken = default)
        => _httpClient.GetFromJsonAsync<ProductManifestDto>($"api/products/{product}/{hostYear}/manifest", JsonOptions, cancellationToken);

    public async Task<IReadOnlyList<SyncPlanItem>> BuildSyncPlanAsync(
        Product product,
        HostYear hostYear,
        IEnumerable<FileManifestEntry> localFiles,
        CancellationToken cancellationToken = default)
    {
        // The local entries are sent as the JSON body; a missing body or plan yields an empty list
        // rather than null.
        using var response = await _httpClient.PostAsJsonAsync($"api/products/{product}/{hostYear}/sync-plan", localFiles, JsonOptions, cancellationToken);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<SyncPlanResponseDto>(JsonOptions, cancellationToken);
        return result?.Plan ?? [];
    }

    public async Task UploadFileAsync(
        Product product,
        HostYear hostYear,
        string localFilePath,
        CancellationToken cancellationToken = default)
    {
        // Only the bare file name reaches the server, and the write time is sent in round-trip "O"
        // format so it keeps its UTC offset and fractional seconds.
        var fileName = Path.GetFileName(localFilePath);
        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(localFilePath);

        // The stream stays open until PutAsync returns, because StreamContent reads from it while
        // the request is sent.
        await using var stream = File.OpenRead(localFilePath);

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(lastWriteTimeUtc.ToString("O")), "lastWriteTimeUtc");

        var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", fileName);

        using var response = await _httpClient.PutAsync(
            $"api/products/{product}/{hostYear}/files/{Uri.EscapeDataString(fileName)}",
            form,
            cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    public async Task DownloadFileAsync(
        Product product,
        HostYear hostYear,
        string fileName,
        string targetFilePath,
        DateTimeOffset? lastWriteTimeUtc = null,
        CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var response = await _httpClient.GetAsync(
            $"api/products/{product}/{hostYear}/files/{Uri.EscapeDataString(fileName)}",
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        response.EnsureSuccessStatusCode();

        // For a bare file name the directory part is empty, so nothing is created and the file
        // lands in the current directory.
        var targetDirectory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrWhiteSpace(targetDirectory))
        {
            Directory.CreateDirectory(targetDirectory);
        }

        // Both streams are closed before the timestamp is set, so the copy cannot change it
        // afterwards.
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(targetFilePath))
        {
            await source.CopyToAsync(target);
        }

        // The caller's time wins, then the Last-Modified header; with neither, the file keeps the
        // time of this write.
        var effectiveLastWriteTimeUtc = lastWriteTimeUtc ?? response.Content.Headers.LastModified;
        if (effectiveLastWriteTimeUtc.HasValue)
        {
            File.SetLastWriteTimeUtc(targetFilePath, FileSyncPlanner.NormalizeUtc(effectiveLastWriteTimeUtc.Value).UtcDateTime);
        }
    }

    public async Task DeleteServerFileAsync(
        Product product,
        HostYear hostYear,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/products/{product}/{hostYear}/files/{Uri.EscapeDataString(fileName)}", cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<SyncPlanItem>> SyncFolderAsync(
        Product product,
        HostYear hostYear,
        string localDirectory,
        IEnumerable<string>? fileExtensions = null,
        IEnumerable<string>? excludeFileNames = null,
        CancellationToken cancellationToken = default)
    {
        // Creating the folder first lets a first sync into a new folder enumerate it without
        // throwing.
        Directory.CreateDirectory(localDirectory);

        var extensions = ToExtensionSet(fileExtensions ?? DefaultExtensions);
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only bare names are kept, so "sub/app.dll" excludes "app.dll", and blank entries are
        // dropped.
        foreach (var fileName in excludeFileNames ?? [])
        {
            var safeName = Path.GetFileName(fileName);
            if (!string.IsNullOrWhiteSpace(safeName))
            {
                excluded.Add(safeName);
            }
        }

        // Only top-level files are listed, and their times go through the same NormalizeUtc as
        // downloads.
        var localEntries = Directory.EnumerateFiles(localDirectory)
            .Where(path => extensions.Contains(Path.GetExtension(path)))
            .Select(path => new FileManifestEntry(
                Path.GetFileName(path),
                new FileInfo(path).Length,
                FileSyncPlanner.NormalizeUtc(File.GetLastWriteTimeUtc(path))))
            .ToArray();

        var plan = await BuildSyncPlanAsync(product, hostYear, localEntries, cancellationToken);
        var applied = new List<SyncPlanItem>();

        // The prefix ends in a separator so that a base of "C:\App" does not match
        // "C:\AppOther\x.dll".
        var baseDirectory = Path.GetFullPath(localDirectory);
        var basePrefix = Path.EndsInDirectorySeparator(baseDirectory)
            ? baseDirectory
            : baseDirectory + Path.DirectorySeparatorChar;

        foreach (var item in plan)
        {
            // Excluded items are neither applied nor returned.
            if (excluded.Contains(item.FileName))
            {
                continue;
            }

            // A plan name such as "..\x.dll" resolves outside the folder, fails the prefix check
            // and is skipped.
            var localFilePath = Path.GetFullPath(Path.Combine(baseDirectory, item.FileName));
            if (!localFilePath.StartsWith(basePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            switch (item.Action)
            {
                case SyncAction.Download:
                    // Passing the server's time makes the local copy carry that write time instead
                    // of the download time.
                    await DownloadFileAsync(product, hostYear, item.FileName, localFilePath, item.ServerLastWriteTimeUtc, cancellationToken);
                    break;
                case SyncAction.Delete:
                    if (File.Exists(localFilePath))
                    {
                        File.Delete(localFilePath);
                    }
                    break;
                case SyncAction.Keep:
                    break;
            }
            // Keep items, and any other action, are still reported even though no local
            // change is made.
            applied.Add(item);
        }

        return applied;
    }

    public async Task PublishFolderAsync(
        Product product,
        HostYear hostYear,
        string localDirectory,
        IEnumerable<string>? fileExtensions = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike SyncFolderAsync, the folder is not created here, so a missing folder throws.
        // Uploads run in order and one failure stops the rest, leaving earlier uploads in place.
        var extensions = ToExtensionSet(fileExtensions ?? DefaultExtensions);

        var files = Directory.EnumerateFiles(localDirectory)
            .Where(p => extensions.Contains(Path.GetExtension(p)))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            await UploadFileAsync(product, hostYear, file, cancellationToken);
        }
    }

    /// <summary>
    /// Adds a missing leading dot, so "dll" and ".DLL" both match ".dll" files.
    /// </summary>
    private static HashSet<string> ToExtensionSet(IEnumerable<string> fileExtensions)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in fileExtensions)
        {
            set.Add(ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext);
        }
        return set;
    }

    /// <summary>
    /// Only Plan is read from this response; Product and HostYear are ignored.
    /// </summary>
    private sealed record SyncPlanResponseDto(
        string Product,
        string HostYear,
        List<SyncPlanItem> Plan);
}

/// <summary>
/// Shape of the manifest returned by GetManifestAsync.
/// </summary>
public sealed record ProductManifestDto(
    string Product,
    string HostYear,
    List<FileManifestEntry> Files);
