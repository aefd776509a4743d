/*
 * Installs, updates and removes the Navisworks collisions-export plugin for each detected
 * Navisworks Manage host. For every host flagged as SoftInstaller-supported, files are synced into
 * a fresh per-year temp staging folder. When the main DLL is absent, that folder is topped up from
 * the installer's bundled Payload folder, and the result is deployed into that year's bundle
 * content directory along with SoftInstaller and API settings files. Years without the DLL are
 * skipped and their target folder is removed. After the loop, PackageContents.xml is rewritten,
 * and the staging root is deleted whether the run succeeds or fails. The optional flag turns each
 * "nothing to install" outcome into a log line instead of an exception.
 */
using SoftInstaller.Shared;

namespace PELLADOR.Installer;

public sealed class NavisPluginInstaller
{
    private readonly SetupOptions _options;
    private readonly Action<string> _log;

    public NavisPluginInstaller(SetupOptions options, Action<string>? log)
    {
        _options = options;
        // A null log becomes a no-op delegate, so every later _log call can skip null checks.
        _log = log ?? (_ => { });
    }

    public async Task InstallOrUpdateAsync(CancellationToken cancellationToken)
    {
        // Non-optional mode: no host, no supported host or no installable DLL each end in an
        // exception.
        await InstallOrUpdateAsync(cancellationToken, optional: false);
    }

    public async Task InstallOrUpdateAsync(CancellationToken cancellationToken, bool optional)
    {
        var hosts = HostDetection.DetectNavisworksManage();
        if (hosts.Count == 0)
        {
            if (optional)
            {
                _log("Navisworks Manage не найден — плагин CollisionsExport пропущен.");
                return;
            }

            throw new InvalidOperationException("На ПК не найден Autodesk Navisworks Manage (2020–2026).");
        }

        // Unsupported hosts are only logged; HostYear is dereferenced with ! further down on the
        // strength of this filter.
        var supported = hosts.Where(static h => h.SoftInstallerSupported).ToArray();
        foreach (var skipped in hosts.Where(static h => !h.SoftInstallerSupported))
        {
            _log($"Пропуск Navisworks Manage {skipped.Year}: нет SoftInstaller HostYear (поддерживаются R20–R26).");
        }

        if (supported.Length == 0)
        {
            if (optional)
            {
                _log("Navisworks найден, но без поддерживаемого HostYear SoftInstaller — плагин пропущен.");
                return;
            }

            throw new InvalidOperationException(
                "Найдены установки Navisworks, но ни одна не поддерживается SoftInstaller (нужны 2020–2026).");
        }

        // A new GUID in "N" format (32 hex digits, no dashes) gives each run its own staging root,
        // so files from another run cannot mix in; per-year subfolders sit beneath it.
        var stagingRoot = Path.Combine(Path.GetTempPath(), "PELLADOR.Installer", "NavisBundle", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        var installedYears = new List<int>();

        try
        {
            foreach (var host in supported)
            {
                // Checked once per host: years already deployed stay deployed if cancellation
                // arrives later, and the finally block still clears staging.
                cancellationToken.ThrowIfCancellationRequested();

                var stagingDir = Path.Combine(stagingRoot, host.Year.ToString());
                var target = NavisApplicationPluginBundle.GetContentDirectory(host.Year);
                _log($"Navisworks {host.Year}: установка bundle → {target}");

                Directory.CreateDirectory(stagingDir);

                // Sync targets staging, not the live folder, so a year that ends up without the
                // DLL never has its files deployed.
                var planItems = await SoftInstallerSync.SyncProductAsync(
                    Product.Navisworks,
                    host.HostYear!.Value,
                    stagingDir,
                    _options.SoftInstallerBaseUrl,
                    fileExtensions: null,
                    timeout: null,
                    log: _log,
                    cancellationToken: cancellationToken);

                // Only Download actions are counted; other plan actions do not appear in this
                // tally.
                var downloaded = planItems.Count(static i => i.Action == SyncAction.Download);
                _log($"SoftInstaller: загружено {downloaded} файл(ов) для Navisworks {host.Year}.");

                // Payload only fills gaps: it is skipped when sync already produced the DLL, and
                // files already synced are not overwritten.
                CopyPayloadIfMainAssemblyMissing(stagingDir, host.Year);

                if (!HasMainAssembly(stagingDir))
                {
                    _log($"Пропуск Navisworks {host.Year}: нет DLL этого года. " +
                         $"Соберите PELLADOR.Navis.CollisionsExport R{host.Year % 100:00}_Debug/Release и пересоберите installer, " +
                         "или опубликуйте Navisworks/Rxx в SoftInstaller.");
                    // Removes any earlier content for this year from the target, so a previous
                    // deployment does not stay in place once the year is skipped.
                    TryDeleteDirectory(target);
                    continue;
                }

                // Settings are written into staging before deploy and again into the target after
                // it, so the target has them whatever DeployFromSource copies.
                SoftInstallerSync.WriteSoftInstallerSettings(stagingDir, _options.SoftInstallerBaseUrl);

                NavisApplicationPluginBundle.DeployFromSource(stagingDir, target);
                SoftInstallerSync.WriteSoftInstallerSettings(target, _options.SoftInstallerBaseUrl);
                // The API settings file goes to the target root and beside every copy of the main
                // DLL found under it.
                PluginApiSettings.WriteNearPlugin(
                    target,
                    PluginApiSettings.NavisExportFileName,
                    _options.ApiBaseUrl,
                    _log,
                    "PELLADOR.Navis.CollisionsExport.dll");
                installedYears.Add(host.Year);
                _log($"Navisworks {host.Year}: готово.");
            }

            // Reached when every supported host was skipped for lack of the DLL.
            if (installedYears.Count == 0)
            {
                if (optional)
                {
                    _log("Плагин Navisworks не установлен: нет DLL ни для одной версии Manage.");
                    return;
                }

                throw new FileNotFoundException(
                    "Не найден PELLADOR.Navis.CollisionsExport.dll ни для одной Navisworks. " +
                    "Соберите плагин под нужный год (как в csproj) и пересоберите PELLADOR.Installer.Bim, " +
                    "либо залейте DLL в SoftInstaller product=Navisworks.",
                    "PELLADOR.Navis.CollisionsExport.dll");
            }

            // The manifest uses the bundle helper's list of installed content years rather than
            // installedYears from this run.
            NavisApplicationPluginBundle.WritePackageContents(
                NavisApplicationPluginBundle.ListInstalledContentYears());
            var packageFile = Path.Combine(NavisApplicationPluginBundle.GetBundleRoot(), "PackageContents.xml");
            _log($"PackageContents.xml → {packageFile}");
        }
        finally
        {
            // Runs on success, skip, exception or cancellation; deletion errors are swallowed so
            // they cannot replace the real outcome.
            TryDeleteDirectory(stagingRoot);
        }
    }

    public void Uninstall()
    {
        // Deletes the bundle root and everything under it, including PackageContents.xml; errors
        // here propagate to the caller.
        var bundleRoot = NavisApplicationPluginBundle.GetBundleRoot();
        if (!Directory.Exists(bundleRoot))
        {
            _log("Navis ApplicationPlugins bundle не найден — нечего удалять.");
            return;
        }

        Directory.Delete(bundleRoot, recursive: true);
        _log($"Удалён bundle → {bundleRoot}");
    }

    /// <summary>
    /// Falls back to the installer's own folder, e.g. year 2024 reads &lt;installer
    /// dir&gt;\Payload\NavisCollisionsExport\2024.
    /// </summary>
    private void CopyPayloadIfMainAssemblyMissing(string stagingDir, int navisYear)
    {
        if (HasMainAssembly(stagingDir))
        {
            return;
        }

        var payloadRoot = Path.Combine(AppContext.BaseDirectory, "Payload", "NavisCollisionsExport", navisYear.ToString());
        if (CopyDirectoryIfExists(payloadRoot, stagingDir, overwrite: false))
        {
            _log($"Payload Navis {navisYear} (раскладка как csproj) скопирован → {stagingDir}");
            return;
        }

        _log($"Payload для Navis {navisYear} не найден (нужна папка Payload/NavisCollisionsExport/{navisYear}).");
    }

    /// <summary>
    /// The top level is checked first as the cheap case, then every subfolder; the pattern has no
    /// wildcards, so only that exact file name matches.
    /// </summary>
    private static bool HasMainAssembly(string directory)
    {
        var direct = Path.Combine(directory, "PELLADOR.Navis.CollisionsExport.dll");
        if (File.Exists(direct))
        {
            return true;
        }

        return Directory.EnumerateFiles(directory, "PELLADOR.Navis.CollisionsExport.dll", SearchOption.AllDirectories)
            .Any();
    }

    private static bool CopyDirectoryIfExists(string source, string targetDirectory, bool overwrite)
    {
        // Returns true only when the source exists, contains the main DLL somewhere and at least
        // one file was actually copied; with overwrite false, a target that already holds every
        // file gives false.
        if (!Directory.Exists(source))
        {
            return false;
        }

        var hasDll = File.Exists(Path.Combine(source, "PELLADOR.Navis.CollisionsExport.dll")) ||
                     Directory.EnumerateFiles(source, "PELLADOR.Navis.CollisionsExport.dll", SearchOption.AllDirectories)
                         .Any();
        if (!hasDll)
        {
            return false;
        }

        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Relative paths keep the subfolder layout, e.g. source\lib\a.dll lands at
            // target\lib\a.dll.
            var relative = Path.GetRelativePath(source, file);
            var targetPath = Path.Combine(targetDirectory, relative);
            if (!overwrite && File.Exists(targetPath))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // Reached only when overwriting is allowed or the file is absent, so overwrite: true
            // here cannot replace a kept file.
            File.Copy(file, targetPath, overwrite: true);
            copied++;
        }

        return copied > 0;
    }

    private static void TryDeleteDirectory(string path)
    {
        // Blank paths and missing folders are no-ops.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // временный staging / опциональные чистки не должны маскировать успешную установку
        }
    }
}
