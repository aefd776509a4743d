/*
 * Installs or updates the Worker services on Windows from a payload fetched from the SoftInstaller
 * server. InstallOrUpdateAsync logs in with the license account and syncs the payload into a fresh
 * temp staging folder. After checking the required files it stops the services and copies the
 * payload over the install root, backing up and restoring the files listed in
 * PreservedRelativePaths around the copy. It then registers the services, waits for their ports
 * and writes a manifest stamp. UpdateWorkersOnly leaves WorkerUpdater alone throughout and skips
 * the plugin step, and the staging folder is deleted whether or not the run succeeds.
 */
using System.Reflection;

namespace PELLADOR.Installer;

public sealed class WorkerInstaller
{
    /// <summary>
    /// These paths are relative to the install root, and a payload copy must not replace them. They
    /// are copied to a temp backup before the copy and written back after it. Files that do not
    /// exist yet are skipped.
    /// </summary>
    private static readonly string[] PreservedRelativePaths =
    {
        @"ModelActualization\appsettings.Production.json",
        @"ModelActualization\appsettings.json",
        @"ModelInventory\appsettings.Production.json",
        @"ModelInventory\appsettings.json",
        @"ModelInventory\ModelInventory.ServerSettings.json",
        @"NavisReport\appsettings.Production.json",
        @"NavisReport\appsettings.json",
        @"WorkerUpdater\appsettings.json",
        @"WorkerUpdater\appsettings.Production.json",
        // Вход под Windows для служб — плагин → Агент сервера → Службы Worker
        "service-logon.json",
        "service-logon.dpapi",
        // Лицензионный вход сайта (Keycloak) — DPAPI, переживает переустановку папки
        "license-credentials.dpapi",
        "softinstaller-download.tokens.bin"
    };

    private readonly SetupOptions _options;
    private readonly Action<string>? _log;

    public WorkerInstaller(SetupOptions options, Action<string>? log)
    {
        _options = options;
        _log = log;
    }

    public async Task InstallOrUpdateAsync(CancellationToken cancellationToken)
    {
        // This is checked first because every later step writes under this root.
        if (string.IsNullOrWhiteSpace(_options.InstallRoot))
            throw new InvalidOperationException("Не задан путь установки.");

        Directory.CreateDirectory(_options.InstallRoot);
        // A new GUID-named folder per run keeps this run's download apart from any leftovers of
        // earlier runs.
        var stagingRoot = Path.Combine(
            Path.GetTempPath(),
            "PELLADOR.Installer",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);

        try
        {
            // Any configured URL is overwritten with the default. WriteUpdaterAppsettings later
            // writes this value into the updater's settings.
            _options.SoftInstallerBaseUrl = SoftInstallerSync.DefaultBaseUrl;
            _log?.Invoke("Вход лицензионной учёткой сайта (Keycloak collisions-license)...");
            // Login runs on every install or update. The returned access token authorizes both the
            // payload sync and the manifest stamp.
            var accessToken = await EnsureDownloadAccessTokenAsync(cancellationToken);
            _log?.Invoke("Лицензия: токен получен.");

            _log?.Invoke("Загрузка payload с SoftInstaller (пофайловая синхронизация)...");
            await SoftInstallerSync.SyncWorkerPayloadAsync(
                stagingRoot,
                SoftInstallerSync.DefaultBaseUrl,
                TimeSpan.FromMinutes(30),
                _log,
                cancellationToken,
                accessToken);

            // The updater DLL is required only on a full install, because an UpdateWorkersOnly run
            // never copies WorkerUpdater.
            EnsurePayloadPresent(stagingRoot, requireUpdater: !_options.UpdateWorkersOnly);

            var registrar = new ServiceRegistrar(_options, _log);
            _log?.Invoke(_options.UpdateWorkersOnly
                ? "Остановка рабочих служб (WorkerUpdater не трогаем)..."
                : "Остановка существующих служб/процессов...");
            // Services are stopped before their folders are overwritten, so their binaries are not
            // in use during the copy.
            registrar.StopAll(skipWorkerUpdater: _options.UpdateWorkersOnly);

            var backupRoot = BackupPreservedConfigs(_options.InstallRoot);
            try
            {
                // The order is payload, scripts, Setup bundle, then restore, so the payload's own
                // copies of preserved files are replaced by the local ones.
                ApplySyncedPayload(stagingRoot, _options.InstallRoot, includeUpdater: !_options.UpdateWorkersOnly);
                CopyScripts(stagingRoot, _options.InstallRoot);
                CopySetupBundle(_options.InstallRoot);
                RestorePreservedConfigs(backupRoot, _options.InstallRoot);
                // This comes after the restore, so on a full install a restored
                // WorkerUpdater\appsettings.json is replaced by a freshly generated one. Only
                // under UpdateWorkersOnly does the local copy survive.
                if (!_options.UpdateWorkersOnly)
                    WriteUpdaterAppsettings(_options.InstallRoot);
            }
            catch
            {
                // A failed copy may already have overwritten local configs with the payload's, so
                // they are written back before the backup goes.
                RestorePreservedConfigs(backupRoot, _options.InstallRoot);
                throw;
            }
            finally
            {
                // The backup is removed on success and on failure. When no preserved files existed
                // it is null and nothing happens.
                TryDeleteDirectory(backupRoot);
            }

            _log?.Invoke("Регистрация Windows-служб...");
            // The updater is skipped under UpdateWorkersOnly, matching the earlier stop step.
            registrar.InstallAll(skipWorkerUpdater: _options.UpdateWorkersOnly);
            registrar.ApplySavedServiceLogon(_options.InstallRoot);
            await registrar.WaitForPortsAsync(cancellationToken);
            // The stamp is written only after WaitForPortsAsync completes, using the same access
            // token as the sync.
            await WorkerManifestStamp.WriteFromSoftInstallerAsync(
                _options.InstallRoot,
                SoftInstallerSync.DefaultBaseUrl,
                _log,
                cancellationToken,
                accessToken);
            _log?.Invoke("Установка Worker завершена успешно.");

            // This runs after the success message, and its failures are logged as warnings, so
            // they never fail the Worker install.
            await InstallNavisPluginsBestEffortAsync(cancellationToken);
        }
        finally
        {
            TryDeleteDirectory(stagingRoot);
        }
    }

    private async Task InstallNavisPluginsBestEffortAsync(CancellationToken cancellationToken)
    {
        // Update-only runs do not touch the plugin.
        if (_options.UpdateWorkersOnly)
            return;

        _log?.Invoke("Установка плагина Navisworks CollisionsExport (если Manage найден)...");
        try
        {
            await new NavisPluginInstaller(_options, _log).InstallOrUpdateAsync(cancellationToken, optional: true);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is reduced to a warning carrying its message.
            _log?.Invoke($"Предупреждение: плагин Navisworks не установлен: {ex.Message}");
        }
    }

    private async Task<string> EnsureDownloadAccessTokenAsync(CancellationToken cancellationToken)
    {
        ResolveLicenseCredentials();
        // Blank values here mean neither the options nor the saved store supplied them, so the run
        // stops before any download.
        if (string.IsNullOrWhiteSpace(_options.LicenseUsername) || string.IsNullOrWhiteSpace(_options.LicensePassword))
            throw new InvalidOperationException(
                "Укажите username и password лицензионной учётки сайта (поля в UI, /licenseUser /licensePassword или pellador.installer.settings.json).");

        var login = new Auth.LicenseAccountLogin(null, null, null);
        var tokens = await login.LoginAsync(_options.LicenseUsername, _options.LicensePassword, cancellationToken);
        // Tokens and credentials are saved only once LoginAsync returns. If it throws, nothing is
        // written and the earlier stores stay as they were.
        Auth.WorkerDownloadTokenStore.Save(_options.InstallRoot, tokens);
        Auth.LicenseCredentialStore.Save(_options.InstallRoot, _options.LicenseUsername, _options.LicensePassword);
        return tokens.AccessToken;
    }

    /// <summary>Учётка сохраняется в InstallRoot (DPAPI) — при первом входе в aggregate не терять при /update.</summary>
    private void ResolveLicenseCredentials()
    {
        // Only blank fields are filled from the saved store. For example, a username given on this
        // run with a blank password keeps that username and takes only the saved password. If
        // nothing is saved, the options stay as they are and the caller rejects them.
        if (!string.IsNullOrWhiteSpace(_options.LicenseUsername)
            && !string.IsNullOrWhiteSpace(_options.LicensePassword))
            return;

        var saved = Auth.LicenseCredentialStore.TryLoad(_options.InstallRoot);
        if (saved is null)
            return;

        if (string.IsNullOrWhiteSpace(_options.LicenseUsername))
            _options.LicenseUsername = saved.Value.Username;
        if (string.IsNullOrWhiteSpace(_options.LicensePassword))
            _options.LicensePassword = saved.Value.Password;
    }

    public void UninstallServicesOnly()
    {
        var registrar = new ServiceRegistrar(_options, _log);
        // Services are stopped before they are uninstalled. Unlike an update, no skipWorkerUpdater
        // flag is passed here.
        registrar.StopAll();
        registrar.UninstallAll();
        _log?.Invoke("Службы удалены. Файлы в InstallRoot сохранены.");
    }

    private void EnsurePayloadPresent(string stagingRoot, bool requireUpdater)
    {
        // Every marker is checked in the staging folder, so the error lists all missing files at
        // once, each written as folder/file.
        var missing = RequiredWorkerMarkers(requireUpdater)
            .Where(marker => !File.Exists(Path.Combine(stagingRoot, marker.FolderName, marker.FileName)))
            .Select(marker => $"{marker.FolderName}/{marker.FileName}")
            .ToArray();

        if (missing.Length == 0)
            return;

        throw new InvalidOperationException(
            $"На SoftInstaller нет нужных файлов Worker ({string.Join(", ", missing)}). Сначала выполните deploy/windows-worker/publish-to-softinstaller.ps1.");
    }

    private static IEnumerable<(string FolderName, string FileName)> RequiredWorkerMarkers(bool requireUpdater)
    {
        // The updater marker is appended only when requested, after all worker markers.
        foreach (var marker in WorkerPayloadTracking.RequiredWorkers)
            yield return marker;

        if (requireUpdater)
            yield return ("WorkerUpdater", "PELLADOR.Collisions.WorkerUpdater.dll");
    }

    private void ApplySyncedPayload(string stagingRoot, string installRoot, bool includeUpdater)
    {
        // With includeUpdater false, WorkerUpdater is filtered out by a case-insensitive name
        // match. Folders absent from staging are skipped without error.
        var folders = WorkerPayloadTracking.WorkerFolderNames.Where(name =>
            includeUpdater || !string.Equals(name, "WorkerUpdater", StringComparison.OrdinalIgnoreCase));

        foreach (var folderName in folders)
        {
            var source = Path.Combine(stagingRoot, folderName);
            if (!Directory.Exists(source))
                continue;

            var target = Path.Combine(installRoot, folderName);
            _log?.Invoke($"Копирование {folderName} → {target}");
            // Files are only added or overwritten. Files under the target that the payload lacks
            // are left in place.
            CopyDirectory(source, target);
        }
    }

    private void CopyScripts(string stagingRoot, string installRoot)
    {
        // Only these top-level scripts are copied from staging, each overwriting the installed
        // one. Any script missing from the payload is skipped.
        var scriptNames = new[]
        {
            "workers.ps1",
            "install-services.ps1",
            "start-workers.ps1",
            "update-workers.ps1",
            "create-beget-worker-dns.ps1"
        };

        foreach (var scriptName in scriptNames)
        {
            var source = Path.Combine(stagingRoot, scriptName);
            if (!File.Exists(source))
                continue;

            var target = Path.Combine(installRoot, scriptName);
            File.Copy(source, target, overwrite: true);
            _log?.Invoke($"Скопирован {scriptName}");
        }
    }

    /// <summary>Копирует exe установщика в installRoot\Setup — для обновления воркеров без входа в мастер.</summary>
    private void CopySetupBundle(string installRoot)
    {
        var sourceDir = AppContext.BaseDirectory;
        var exe = FindInstallerExe(sourceDir);
        // The assembly's folder is tried only when the base directory has no installer exe.
        // Location is empty for single-file apps, and the length pattern skips that case.
        if (exe is null && Assembly.GetExecutingAssembly().Location is { Length: > 0 } asmLoc)
        {
            var dir = Path.GetDirectoryName(asmLoc);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                sourceDir = dir;
                exe = FindInstallerExe(sourceDir);
            }
        }

        if (exe is null)
        {
            // A missing exe is only a warning, and the install continues without a Setup copy.
            _log?.Invoke("Предупреждение: exe установщика не найден рядом — workers.ps1 не сможет вызвать Setup.");
            return;
        }

        var setupDirectory = Path.Combine(installRoot, "Setup");
        Directory.CreateDirectory(setupDirectory);
        // Copies every top-level file next to the exe, not just the exe, so its runtime
        // dependencies travel with it. An update run from the Setup copy itself copies nothing,
        // since a file cannot be copied onto itself.
        var fromSetupCopy = string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDir)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(setupDirectory)), StringComparison.OrdinalIgnoreCase);
        foreach (var file in fromSetupCopy ? [] : Directory.EnumerateFiles(sourceDir, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(setupDirectory, name), overwrite: true);
        }

        var canonical = Path.Combine(setupDirectory, "PELLADOR.Installer.exe");
        var bundled = Path.Combine(setupDirectory, Path.GetFileName(exe));
        // Also stored under the fixed name PELLADOR.Installer.exe, so scripts can call it without
        // knowing the name it was shipped under.
        if (!string.Equals(bundled, canonical, StringComparison.OrdinalIgnoreCase) && File.Exists(bundled))
            File.Copy(bundled, canonical, overwrite: true);

        _log?.Invoke($"Скопирован Setup → {setupDirectory}");
    }

    private static string? FindInstallerExe(string directory)
    {
        // The running process's own exe is preferred; otherwise the first PELLADOR.Installer*.exe
        // match is taken, in file-system order.
        var current = Path.GetFileName(Environment.ProcessPath);
        // Environment.ProcessPath can be null. Path.GetFileName then returns null and this branch
        // is skipped.
        if (!string.IsNullOrWhiteSpace(current)
            && current.StartsWith("PELLADOR.Installer", StringComparison.OrdinalIgnoreCase))
        {
            var candidate = Path.Combine(directory, current);
            if (File.Exists(candidate))
                return candidate;
        }

        // Only the top level of the directory is searched.
        var found = Directory.GetFiles(directory, "PELLADOR.Installer*.exe");
        return found.Length > 0 ? found[0] : null;
    }

    private void WriteUpdaterAppsettings(string installRoot)
    {
        var updaterDir = Path.Combine(installRoot, "WorkerUpdater");
        // Nothing is written when the payload produced no WorkerUpdater folder.
        if (!Directory.Exists(updaterDir))
            return;

        var path = Path.Combine(updaterDir, "appsettings.json");
        // The file is built as text. The install root and both URLs pass through EscapeJson and
        // are stored without a trailing slash, the schedule values are fixed, and any existing
        // file is replaced.
        var json = "{\r\n" +
                   "  \"WorkerUpdater\": {\r\n" +
                   $"    \"InstallRoot\": \"{EscapeJson(installRoot)}\",\r\n" +
                   $"    \"SoftInstallerBaseUrl\": \"{EscapeJson(_options.SoftInstallerBaseUrl.TrimEnd('/'))}\",\r\n" +
                   "    \"CheckInterval\": \"06:00:00\",\r\n" +
                   "    \"MaintenanceWindowStart\": \"02:00:00\",\r\n" +
                   "    \"MaintenanceWindowEnd\": \"04:00:00\",\r\n" +
                   "    \"UpdateScriptRelativePath\": \"workers.ps1\",\r\n" +
                   "    \"UpdateTimeout\": \"01:00:00\",\r\n" +
                   $"    \"ApiBaseUrl\": \"{EscapeJson(_options.ApiBaseUrl.TrimEnd('/'))}\"\r\n" +
                   "  }\r\n" +
                   "}\r\n";

        File.WriteAllText(path, json);
        _log?.Invoke("Записан WorkerUpdater/appsettings.json");
    }

    private static string EscapeJson(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private string? BackupPreservedConfigs(string installRoot)
    {
        var backupRoot = Path.Combine(
            Path.GetTempPath(),
            "PELLADOR.Installer.backup",
            Guid.NewGuid().ToString("N"));

        // This tracks whether anything was copied, so null is returned when there is nothing to
        // restore. The backup folder itself is created only as files are copied.
        var hasAny = false;
        foreach (var relative in PreservedRelativePaths)
        {
            var source = Path.Combine(installRoot, relative);
            if (!File.Exists(source))
                continue;

            var target = Path.Combine(backupRoot, relative);
            // Subfolders such as ModelInventory are recreated, so the backup mirrors the install
            // layout for the restore.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
            hasAny = true;
        }

        if (!hasAny)
            return null;

        _log?.Invoke("Сохранены локальные appsettings / ServerSettings.");
        return backupRoot;
    }

    private void RestorePreservedConfigs(string? backupRoot, string installRoot)
    {
        // Null means BackupPreservedConfigs found nothing to keep.
        if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot))
            return;

        foreach (var relative in PreservedRelativePaths)
        {
            var source = Path.Combine(backupRoot, relative);
            if (!File.Exists(source))
                continue;

            var target = Path.Combine(installRoot, relative);
            // The folder is recreated here, so a preserved file comes back even where the payload
            // has no such folder.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }

        _log?.Invoke("Локальные конфиги восстановлены.");
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to the source, so subfolders are reproduced under
            // the target.
            var relative = Path.GetRelativePath(sourceDir, file);
            var target = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void TryDeleteDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        try
        {
            // Errors are swallowed, so a locked temp file does not turn a finished install into a
            // failure.
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
