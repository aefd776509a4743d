using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using PELLADOR.Installer.Auth;

namespace PELLADOR.Installer;

/// <summary>
/// One Windows service per worker folder, PELLADOR.Collisions.&lt;folder&gt;, managed through sc.exe.
/// </summary>
public sealed class ServiceRegistrar
{
    private static readonly TimeSpan PortTimeout = TimeSpan.FromMinutes(2);

    private readonly SetupOptions _options;
    private readonly Action<string>? _log;

    public ServiceRegistrar(SetupOptions options, Action<string>? log)
    {
        _options = options;
        _log = log;
    }

    /// <summary>A service that is not there or already stopped is not an error.</summary>
    public void StopAll(bool skipWorkerUpdater = false)
    {
        foreach (var folder in Folders(skipWorkerUpdater))
            Sc("stop", ServiceName(folder));
    }

    /// <summary>
    /// Creates each service with auto start, or reconfigures it when it exists, then starts it.
    /// Every worker but WorkerUpdater gets the connection string on its command line when one is set.
    /// </summary>
    public void InstallAll(bool skipWorkerUpdater)
    {
        foreach (var folder in Folders(skipWorkerUpdater))
        {
            var name = ServiceName(folder);
            var binPath = $"\"{Path.Combine(_options.InstallRoot, folder, name + ".exe")}\"";
            if (!string.IsNullOrWhiteSpace(_options.ConnectionString) && folder != "WorkerUpdater")
                binPath += $" --ConnectionStrings:Default \"{_options.ConnectionString}\"";

            if (Sc("create", name, "binPath=", binPath, "start=", "auto") != 0
                && Sc("config", name, "binPath=", binPath, "start=", "auto") != 0)
                throw new InvalidOperationException($"Не удалось зарегистрировать службу {name}.");
            if (Sc("start", name) != 0)
                throw new InvalidOperationException($"Не удалось запустить службу {name}.");
        }
    }

    public void UninstallAll()
    {
        foreach (var folder in Folders(skipWorkerUpdater: false))
            Sc("delete", ServiceName(folder));
    }

    /// <summary>
    /// Runs the services under the Windows account saved in service-logon.json (user name) and
    /// service-logon.dpapi (password); without both files the services keep their account.
    /// </summary>
    public void ApplySavedServiceLogon(string installRoot)
    {
        var userFile = Path.Combine(installRoot, "service-logon.json");
        var passwordFile = Path.Combine(installRoot, "service-logon.dpapi");
        if (!File.Exists(userFile) || !File.Exists(passwordFile))
            return;

        using var logon = JsonDocument.Parse(File.ReadAllText(userFile));
        var userName = logon.RootElement.GetProperty("userName").GetString();
        var password = LicenseCredentialStore.ReadProtected(passwordFile);
        foreach (var folder in Folders(skipWorkerUpdater: false))
            Sc("config", ServiceName(folder), "obj=", userName!, "password=", password);
        _log?.Invoke($"Службы запускаются от имени {userName}.");
    }

    /// <summary>
    /// Waits until each installed worker whose appsettings.json has Urls accepts a TCP connection
    /// on its port at localhost.
    /// </summary>
    public async Task WaitForPortsAsync(CancellationToken cancellationToken)
    {
        foreach (var folder in WorkerPayloadTracking.WorkerFolderNames)
        {
            var settings = Path.Combine(_options.InstallRoot, folder, "appsettings.json");
            if (!File.Exists(settings))
                continue;

            using var json = JsonDocument.Parse(File.ReadAllText(settings));
            if (!json.RootElement.TryGetProperty("Urls", out var urls) || urls.GetString() is not { Length: > 0 } value)
                continue;

            var url = value.Split(';')[0].TrimEnd('/');
            var port = int.Parse(url[(url.LastIndexOf(':') + 1)..]);
            _log?.Invoke($"Ожидание {folder} на порту {port}...");
            var deadline = DateTime.UtcNow + PortTimeout;
            while (!await AcceptsAsync(port, cancellationToken))
            {
                if (DateTime.UtcNow > deadline)
                    throw new InvalidOperationException($"{folder} не открыл порт {port} за {PortTimeout.TotalMinutes:0} мин.");
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
    }

    private static async Task<bool> AcceptsAsync(int port, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync("localhost", port, cancellationToken);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static IEnumerable<string> Folders(bool skipWorkerUpdater) =>
        WorkerPayloadTracking.WorkerFolderNames.Where(f => !skipWorkerUpdater || f != "WorkerUpdater");

    private static string ServiceName(string folder) => $"PELLADOR.Collisions.{folder}";

    private int Sc(params string[] args)
    {
        var start = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        _log?.Invoke($"sc.exe {args[0]} {args[1]}: {output.Trim()}");
        return process.ExitCode;
    }
}
