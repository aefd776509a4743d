/*
 * Registers SoftInstallerApiClient as a typed HttpClient on a fixed base address, for hosts that
 * use dependency injection instead of PluginFolderUpdater.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SoftInstaller.Client;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует типизированный клиент через стандартный <see cref="System.Net.Http.IHttpClientFactory"/>.
    /// </summary>
    public static IServiceCollection AddSoftInstallerApiClient(
        this IServiceCollection services,
        Uri baseAddress,
        string? publishApiKey = null)
    {
        services.AddHttpClient<SoftInstallerApiClient>(client =>
        {
            client.BaseAddress = baseAddress;
            // The X-SoftInstaller-Key header is added only for a non-blank key;
            // TryAddWithoutValidation skips header format checks.
            if (!string.IsNullOrWhiteSpace(publishApiKey))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-SoftInstaller-Key", publishApiKey);
            }
        });

        return services;
    }
}
