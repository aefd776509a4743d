/*
 * Finds the plugin's own folder from the loader assembly. It can pull updates into that folder
 * through PluginFolderUpdater, and it then loads the product's main assembly from there. One
 * process-wide AssemblyResolve handler is registered on first use and searches every folder ever
 * passed in, so several products loaded into the same host each find their dependencies. The
 * shared folder list and the registration flag are guarded by one lock. The handler copies the
 * list under that lock and probes files outside it.
 */
using System.Reflection;
using SoftInstaller.Shared;

namespace SoftInstaller.Client;

/// <summary>
/// Сценарий после старта плагина: обновление папки, затем загрузка основной сборки продукта.
/// </summary>
public static class PluginBootstrap
{
    /// <summary>
    /// Lock guarding ResolveDirectories and _resolveRegistered, taken both by callers and inside
    /// the resolve handler.
    /// </summary>
    private static readonly object ResolveSync = new();
    /// <summary>
    /// Plugin folders in first-registration order, holding no duplicates that differ only in letter
    /// case; entries are never removed.
    /// </summary>
    private static readonly List<string> ResolveDirectories = new();
    private static bool _resolveRegistered;

    /// <summary>
    /// Настройки SoftInstaller в папке плагина (необязательно; тогда используется публичный URL).
    /// </summary>
    public const string SoftInstallerSettingsFileName = "softinstaller.settings.json";

    /// <summary>
    /// После вызова: синхронизация (если задан <paramref name="hostYear"/>) и <see cref="Assembly.LoadFrom(string)"/> основной сборки.
    /// Зависимости продукта резолвятся из той же папки через <see cref="AppDomain.AssemblyResolve"/>.
    /// </summary>
    public static Assembly UpdateAndLoadMain(
        Product product,
        HostYear? hostYear,
        string mainAssemblyFileName,
        Assembly loaderAssembly,
        string? softInstallerBaseUrl = null)
    {
        var loaderPath = loaderAssembly.Location;
        var pluginDir = Path.GetDirectoryName(loaderPath)
            ?? throw new InvalidOperationException("Cannot resolve plugin directory from loader assembly.");
        // Registered before the sync and the load, so dependencies of the main assembly resolve
        // from this folder as soon as it is loaded.
        EnsureAssemblyResolve(pluginDir);

        if (hostYear.HasValue)
        {
            // An explicit argument wins, then a baseUrl from the settings file beside the loader,
            // then the built-in default.
            var baseUrl = softInstallerBaseUrl
                ?? TryReadBaseUrl(pluginDir)
                ?? PluginFolderUpdater.DefaultBaseUrl;
            // File names handed to the sync as exclusions: the loader itself, the bootstrap and
            // shared client libraries, and the runtime support libraries listed after them.
            var exclude = new[]
            {
                Path.GetFileName(loaderPath),
                "SoftInstaller.Client.dll",
                "SoftInstaller.Shared.dll",
                "PELLADOR.SoftInstaller.Client.dll",
                "PELLADOR.SoftInstaller.Shared.dll",
                "PELLADOR.Collisions.PluginBootstrap.dll",
                "PELLADOR.RevitPlugins.dll",
                "PELLADOR.NavisPlugins.dll",
                "System.Text.Json.dll",
                "System.Text.Encodings.Web.dll",
                "Microsoft.Bcl.AsyncInterfaces.dll",
                "System.Buffers.dll",
                "System.Memory.dll",
                "System.Numerics.Vectors.dll",
                "System.Runtime.CompilerServices.Unsafe.dll",
                "System.Threading.Tasks.Extensions.dll",
                "System.ValueTuple.dll",
            };

            // TrySync catches its own failures and returns an empty list, so a network or disk
            // error still falls through to loading whatever is already in the folder.
            PluginFolderUpdater.TrySync(
                product,
                hostYear.Value,
                pluginDir,
                baseUrl,
                exclude);
        }
        else
        {
            System.Diagnostics.Trace.WriteLine(
                $"[PluginBootstrap] SoftInstaller sync skipped: unsupported host year for {product}.");
        }

        var mainPath = Path.Combine(pluginDir, mainAssemblyFileName);
        // Checked after the optional sync, so this throws only when neither the existing folder
        // nor the update supplied the main assembly.
        if (!File.Exists(mainPath))
        {
            throw new FileNotFoundException(
                $"Main plugin assembly was not found after update: '{mainPath}'.",
                mainPath);
        }

        return Assembly.LoadFrom(mainPath);
    }

    /// <summary>
    /// Маппинг года CAD (полного или двузначного) в <see cref="HostYear"/>.
    /// </summary>
    public static HostYear? TryMapCadYear(int yearOrShort)
    {
        // Values of 2000 and above keep only their last two digits and smaller values pass
        // through: 2024 and 24 both become 24 and map to R24, 2031 becomes 31 and gives null, and
        // 1999 stays 1999 and gives null.
        var y = yearOrShort >= 2000 ? yearOrShort % 100 : yearOrShort;
        return y switch
        {
            20 => HostYear.R20,
            21 => HostYear.R21,
            22 => HostYear.R22,
            23 => HostYear.R23,
            24 => HostYear.R24,
            25 => HostYear.R25,
            26 => HostYear.R26,
            _ => null,
        };
    }

    /// <summary>Создаёт экземпляр класса из УЖЕ загруженной сборки (Reflection).</summary>
    public static object CreateInstance(Assembly assembly, string fullTypeName)
    {
        // With throwOnError set, GetType itself throws for a missing type; the null check is a
        // further guard. Activator needs a public parameterless constructor.
        var type = assembly.GetType(fullTypeName, throwOnError: true)
            ?? throw new TypeLoadException($"Type '{fullTypeName}' was not found in '{assembly.FullName}'.");
        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException($"Cannot create instance of '{fullTypeName}'.");
    }

    /// <summary>
    /// Reads baseUrl by scanning the text rather than parsing JSON: it finds the quoted key in any
    /// letter case, then the next colon, then the next two double quotes. For {"BaseUrl": "  abc
    /// "} it returns "abc" after trimming, and the value ends at the next double quote character. A
    /// missing file, key, colon or quote, a blank value, or any exception gives null, so the caller
    /// falls back.
    /// </summary>
    public static string? TryReadBaseUrl(string pluginDirectory)
    {
        try
        {
            var path = Path.Combine(pluginDirectory, SoftInstallerSettingsFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path);
            var key = "\"baseUrl\"";
            var keyIdx = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (keyIdx < 0)
            {
                return null;
            }

            var colon = text.IndexOf(':', keyIdx + key.Length);
            if (colon < 0)
            {
                return null;
            }

            var firstQuote = text.IndexOf('"', colon + 1);
            if (firstQuote < 0)
            {
                return null;
            }

            var secondQuote = text.IndexOf('"', firstQuote + 1);
            if (secondQuote < 0)
            {
                return null;
            }

            var value = text.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[PluginBootstrap] Failed to read SoftInstaller settings: {ex.Message}");
            return null;
        }
    }

    private static void EnsureAssemblyResolve(string pluginDirectory)
    {
        lock (ResolveSync)
        {
            // The folder is added even when the handler already exists, so later products extend
            // the search; the same folder differing only in letter case is stored once.
            if (!ResolveDirectories.Contains(pluginDirectory, StringComparer.OrdinalIgnoreCase))
                ResolveDirectories.Add(pluginDirectory);
            if (_resolveRegistered)
            {
                return;
            }

            // Attached only once per process, so repeated calls don't add duplicate handlers that
            // would each probe the folders.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            _resolveRegistered = true;
        }
    }

    private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        try
        {
            string[] pluginDirs;
            lock (ResolveSync)
            {
                // The snapshot is taken under the lock so a concurrent EnsureAssemblyResolve can't
                // change the list during the loop. Probing and loading then run without holding
                // the lock.
                pluginDirs = ResolveDirectories.ToArray();
            }

            var shortName = new AssemblyName(args.Name).Name;
            // Requests with no short name and satellite resource requests are declined at once
            // rather than probed as files such as Foo.resources.dll.
            if (string.IsNullOrWhiteSpace(shortName) ||
                shortName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Every product's folder is searched, the requesting assembly's own folder first, so
            // each product gets its dependencies from its own folder.
            var requestingDir = Path.GetDirectoryName(args.RequestingAssembly?.Location);
            // OrderBy is stable: the requesting folder sorts first and the rest keep registration
            // order. With no requesting assembly, requestingDir is null, nothing matches, and
            // plain registration order applies.
            foreach (var pluginDir in pluginDirs.OrderBy(dir => string.Equals(dir, requestingDir, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                var candidate = Path.Combine(pluginDir, shortName + ".dll");
                if (File.Exists(candidate))
                {
                    // The first folder holding ShortName.dll wins; the version and culture in the
                    // requested name are not compared.
                    return Assembly.LoadFrom(candidate);
                }
            }

            return null;
        }
        catch
        {
            // Any failure, such as a candidate that can't be loaded, yields null, so the runtime
            // reports its usual load error instead of an exception from the handler.
            return null;
        }
    }
}
