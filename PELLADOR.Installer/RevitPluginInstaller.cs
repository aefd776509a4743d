/*
 * Installs, updates and removes the Revit loader plugin for each detected Revit year under the
 * per-user Addins folder. For each host flagged as SoftInstaller-supported, bundled
 * Payload/RevitPlugins files are copied into the year's plugin folder first, and then
 * SoftInstaller syncs into that same folder. Settings files and an .addin manifest pointing at the
 * loader DLL are written last. There is no optional mode: no hosts or no supported hosts throw.
 * Uninstall merges detected years with numeric folder names under Addins and removes the plugin
 * folder and .addin file for each.
 */
using System.IO;
using SoftInstaller.Shared;

namespace PELLADOR.Installer;

public sealed class RevitPluginInstaller
{
    public const string PluginFolderName = "PELLADOR.RevitPlugins";

    public const string LoaderAssemblyFileName = "PELLADOR.RevitPlugins.dll";

    public const string LoaderFullClassName = "PELLADOR.RevitPlugins.LoaderApplication";

    public const string AddinFileName = "PELLADOR.RevitPlugins.addin";

    /// <summary>Стабильный GUID вашего воркспейса плагинов — не меняйте между версиями.</summary>
    public static readonly Guid AddinClientId = Guid.Parse("8F4E2B1A-6C3D-4E9F-A1B2-C3D4E5F60718");

    private readonly SetupOptions _options;
    private readonly Action<string> _log;

    public RevitPluginInstaller(SetupOptions options, Action<string>? log)
    {
        _options = options;
        // A null log becomes a no-op delegate, so every later _log call can skip null checks.
        _log = log ?? (_ => { });
    }

    public async Task InstallOrUpdateAsync(CancellationToken cancellationToken)
    {
        var hosts = HostDetection.DetectRevit();
        if (hosts.Count == 0)
        {
            throw new InvalidOperationException("На ПК не найден Autodesk Revit (2020–2026).");
        }

        // Unsupported hosts are only logged; HostYear is dereferenced with ! below on the strength
        // of this filter.
        var supported = hosts.Where(static h => h.SoftInstallerSupported).ToArray();
        foreach (var skipped in hosts.Where(static h => !h.SoftInstallerSupported))
        {
            _log($"Пропуск Revit {skipped.Year}: нет SoftInstaller HostYear (поддерживаются R20–R26).");
        }

        if (supported.Length == 0)
        {
            throw new InvalidOperationException(
                "Найдены установки Revit, но ни одна не поддерживается SoftInstaller (нужны 2020–2026).");
        }

        foreach (var host in supported)
        {
            // Checked once per host; years finished before cancellation keep their files and
            // .addin.
            cancellationToken.ThrowIfCancellationRequested();

            var pluginDir = GetPluginDirectory(host.Year);
            var addinPath = GetAddinPath(host.Year);
            _log($"Revit {host.Year}: установка → {pluginDir}");

            Directory.CreateDirectory(pluginDir);
            // Payload is copied before sync, so sync runs against a folder that already holds the
            // bundled files; payload files always overwrite earlier copies.
            CopyNuGetPayloadIfPresent("RevitPlugins", pluginDir);

            await SoftInstallerSync.SyncProductAsync(
                Product.Revit,
                host.HostYear!.Value,
                pluginDir,
                _options.SoftInstallerBaseUrl,
                fileExtensions: null,
                timeout: null,
                log: _log,
                cancellationToken: cancellationToken);

            SoftInstallerSync.WriteSoftInstallerSettings(pluginDir, _options.SoftInstallerBaseUrl);
            // Both UI assembly names are searched, and a settings file is placed beside each match
            // as well as in the plugin root.
            PluginApiSettings.WriteNearPlugin(
                pluginDir,
                PluginApiSettings.RevitUiFileName,
                _options.ApiBaseUrl,
                _log,
                "PELLADOR.Collisions.UI.dll",
                "PELLADOR.Revit.Collisions.UI.dll");
            // The .addin is written last, after the folder holds payload, synced files and
            // settings; it references the loader by absolute path.
            WriteAddin(addinPath, Path.Combine(pluginDir, LoaderAssemblyFileName));
            _log($"Revit {host.Year}: готово (.addin → {addinPath}).");
        }
    }

    public void Uninstall()
    {
        // Numeric folder names under Addins are added to detected years, so folders for Revit
        // versions no longer detected are still cleaned; the set drops duplicates.
        var years = HostDetection.DetectRevit().Select(static h => h.Year).ToHashSet();
        var addinsRoot = GetAddinsRoot();
        if (Directory.Exists(addinsRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(addinsRoot))
            {
                // Non-numeric folders are ignored, e.g. "2024" adds 2024 and "Shared" is skipped.
                if (int.TryParse(Path.GetFileName(dir), out var year))
                {
                    years.Add(year);
                }
            }
        }

        if (years.Count == 0)
        {
            _log("Revit / Addins не найдены — нечего удалять.");
            return;
        }

        // Sorted so deletion and logging proceed year by year in ascending order.
        foreach (var year in years.OrderBy(static y => y))
        {
            var pluginDir = GetPluginDirectory(year);
            var addinPath = GetAddinPath(year);
            // Each part is checked separately, so a year with only a plugin folder or only an
            // .addin is still cleaned.
            if (Directory.Exists(pluginDir))
            {
                Directory.Delete(pluginDir, recursive: true);
                _log($"Revit {year}: удалено {pluginDir}");
            }

            if (File.Exists(addinPath))
            {
                File.Delete(addinPath);
                _log($"Revit {year}: удалён {addinPath}");
            }
        }
    }

    public static string GetAddinsRoot()
    {
        // Per-user roaming AppData, so install and uninstall affect only the current Windows user.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk",
            "Revit",
            "Addins");
    }

    /// <summary>
    /// For example, year 2024 gives %AppData%\Autodesk\Revit\Addins\2024\PELLADOR.RevitPlugins.
    /// </summary>
    public static string GetPluginDirectory(int year)
    {
        return Path.Combine(GetAddinsRoot(), year.ToString(), PluginFolderName);
    }

    public static string GetAddinPath(int year)
    {
        // Sits beside the plugin folder in the same year folder, e.g. 2024 gives
        // ...\Addins\2024\PELLADOR.RevitPlugins.addin.
        return Path.Combine(GetAddinsRoot(), year.ToString(), AddinFileName);
    }

    private static void CopyNuGetPayloadIfPresent(string payloadFolderName, string targetDirectory)
    {
        // Copies every file with overwrite and keeps the subfolder layout; a missing payload
        // folder is a silent no-op.
        var nugetPayload = Path.Combine(AppContext.BaseDirectory, "Payload", payloadFolderName);
        if (!Directory.Exists(nugetPayload))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(nugetPayload, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(nugetPayload, file);
            var targetPath = Path.Combine(targetDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(file, targetPath, overwrite: true);
        }
    }

    private void WriteAddin(string addinPath, string loaderAssemblyPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(addinPath)!);
        // Type Application tells Revit to load LoaderFullClassName from the Assembly path;
        // ClientId is the fixed GUID in its default hyphenated form.
        var xml =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine +
            "<RevitAddIns>" + Environment.NewLine +
            "  <AddIn Type=\"Application\">" + Environment.NewLine +
            "    <Name>PELLADOR Revit Plugins</Name>" + Environment.NewLine +
            $"    <Assembly>{loaderAssemblyPath}</Assembly>" + Environment.NewLine +
            $"    <ClientId>{AddinClientId}</ClientId>" + Environment.NewLine +
            $"    <FullClassName>{LoaderFullClassName}</FullClassName>" + Environment.NewLine +
            "    <VendorId>PELLADOR</VendorId>" + Environment.NewLine +
            "    <Publisher>PELLADOR</Publisher>" + Environment.NewLine +
            "    <VendorDescription>PELLADOR Revit Plugins</VendorDescription>" + Environment.NewLine +
            "  </AddIn>" + Environment.NewLine +
            "</RevitAddIns>" + Environment.NewLine;

        // Overwrites any existing manifest, so a reinstall refreshes the Assembly path.
        File.WriteAllText(addinPath, xml);
    }
}
