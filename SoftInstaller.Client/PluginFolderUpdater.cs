/*
 * Runs one blocking folder sync for a product and host year against the SoftInstaller service and
 * returns the resulting plan items. Every failure becomes an empty list, so a plugin can always
 * continue starting. Each call builds a short-lived HttpClient, wraps it in SoftInstallerApiClient
 * and waits for SyncFolderAsync on a pool thread.
 */
using SoftInstaller.Shared;

namespace SoftInstaller.Client;

/// <summary>
/// Удобный вызов для плагинов: синхронная обёртка над <see cref="SoftInstallerApiClient.SyncFolderAsync"/>.
/// Не бросает наружу — ошибка сети/файловой системы не должна блокировать запуск плагина.
/// </summary>
public static class PluginFolderUpdater
{
    /// <summary>Публичный URL SoftInstaller по умолчанию.</summary>
    public const string DefaultBaseUrl = "https://installer.example";

    public static IReadOnlyList<SyncPlanItem> TrySync(
        Product product,
        HostYear hostYear,
        string pluginDirectory,
        string? baseUrl = null,
        IEnumerable<string>? excludeFileNames = null,
        TimeSpan? timeout = null)
    {
        // Unsupported product and year pairs, like a blank folder below, return an empty list
        // without touching the network.
        if (!ProductHostYears.IsSupported(product, hostYear))
        {
            System.Diagnostics.Trace.WriteLine(
                $"[SoftInstaller] Skip sync: product={product} hostYear={hostYear} is not supported.");
            return Array.Empty<SyncPlanItem>();
        }

        if (string.IsNullOrWhiteSpace(pluginDirectory))
        {
            return Array.Empty<SyncPlanItem>();
        }

        try
        {
            Directory.CreateDirectory(pluginDirectory);

            using var http = new HttpClient
            {
                BaseAddress = new Uri((baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/"),
                Timeout = timeout ?? TimeSpan.FromSeconds(60),
            };
            var api = new SoftInstallerApiClient(http);
            // Run on the thread pool: blocking a host's UI thread on awaits that resume on that
            // same thread would hang the host.
            return Task.Run(() => api.SyncFolderAsync(
                    product,
                    hostYear,
                    pluginDirectory,
                    excludeFileNames: excludeFileNames))
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout, is logged in full through Trace and answered
            // with an empty list, the same result as nothing to sync.
            System.Diagnostics.Trace.WriteLine(
                $"[SoftInstaller] Sync failed for {product}/{hostYear}: {ex}");
            return Array.Empty<SyncPlanItem>();
        }
    }
}
