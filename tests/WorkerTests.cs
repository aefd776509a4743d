/*
 * Covers the Worker role: a full install must stop at the licence refusal before touching the
 * install root or services, so the steps behind it (payload sync, manifest stamp, service
 * registration, Navis plug-in) are called directly. Each test starts its own StubServer and points
 * the licence authority, SC_LOG and ProgramFiles at it and at temp folders.
 */
using System.Net;
using System.Net.Sockets;
using PELLADOR.Installer;
using SoftInstaller.Shared;

namespace PELLADOR.Tests;

/// <summary>
/// The licence stand-in refuses every login, so the Worker runs end there; the steps behind the
/// licence are called directly. sc.exe is the stand-in in stubs/, put first on PATH.
/// </summary>
[Collection("Environment")]
public class WorkerTests : IAsyncLifetime
{
    private static readonly DateTime Old = new(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private readonly string _installRoot = StubServer.TempDir();
    /// <summary>
    /// sc.exe writes its calls to this file, and the tests treat an absent file as no sc.exe call
    /// at all.
    /// </summary>
    private readonly string _scLog = Path.Combine(StubServer.TempDir(), "sc.log");
    private readonly List<string> _log = [];
    private StubServer _server = null!;

    /// <summary>
    /// Walks up from the test output folder to the first folder holding stubs/sc.exe; at the
    /// file-system root, Parent is null and the next step throws.
    /// </summary>
    static WorkerTests()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sc.exe")))
            dir = dir.Parent!;
        // Prepended, so this sc.exe is found before the system one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public async Task InitializeAsync()
    {
        _server = await StubServer.StartAsync();
        // Set after the server starts because its port is only known then; LicenseAccountLogin
        // reads it when given no authority.
        Environment.SetEnvironmentVariable("PELLADOR_LICENSE_AUTHORITY", _server.Url);
        Environment.SetEnvironmentVariable("SC_LOG", _scLog);
        Environment.SetEnvironmentVariable("ProgramFiles", StubServer.TempDir());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task WorkerInstall_AsksForLicence_ThenStopsAtItsRefusal_BeforeAnyPayloadOrService()
    {
        var options = new SetupOptions { Role = SetupRole.Worker, InstallRoot = _installRoot };
        var ask = await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(options, _log.Add, default));
        // Without credentials, the install stops and asks for a username and password.
        Assert.Contains("Укажите username и password", ask.Message);

        options.LicenseUsername = "user";
        options.LicensePassword = "secret";
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(options, _log.Add, default));

        // The refusal text is the server's error_description, carried into the login's exception
        // message.
        Assert.Contains("every login is refused", refused.Message);
        // An empty install root and no sc.log mean nothing was copied and no service was touched.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_installRoot));
        Assert.False(File.Exists(_scLog));
    }

    [Fact]
    public async Task UpdateRun_LoadsSettingsFileAndArguments_ThenTakesWorkerPathToLicenceRefusal()
    {
        var settings = Path.Combine(AppContext.BaseDirectory, SetupOptions.SettingsFileName);
        // $$ makes single braces literal JSON and {{...}} the interpolation.
        File.WriteAllText(settings, $$"""{ "edition": "Full", "installRoot": "{{_installRoot}}", "connectionString": "Host=db" }""");
        SetupOptions options;
        try
        {
            options = SetupOptions.Load(["/update", "/licenseUser", "user", "/licensePassword", "secret"]);
        }
        finally
        {
            // Deleted in finally, so no later Load in this output folder reads it.
            File.Delete(settings);
        }

        // Values from the file (install root, connection string) and from the switches (role,
        // update flag, credentials) combine.
        Assert.Equal((SetupRole.Worker, true, "user", "secret", _installRoot, "Host=db"),
            (options.Role, options.UpdateWorkersOnly, options.LicenseUsername, options.LicensePassword, options.InstallRoot, options.ConnectionString));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(options, _log.Add, default));
        Assert.Contains("every login is refused", refused.Message);
    }

    [Fact]
    public void WorkerUninstall_StopsAndDeletesEachService()
    {
        SetupRunner.Uninstall(new SetupOptions { Role = SetupRole.Worker, InstallRoot = _installRoot }, _log.Add);

        var calls = File.ReadAllLines(_scLog);
        foreach (var folder in WorkerPayloadTracking.WorkerFolderNames)
        {
            // Service names are PELLADOR.Collisions. followed by the worker folder name.
            Assert.Contains($"stop PELLADOR.Collisions.{folder}", calls);
            Assert.Contains($"delete PELLADOR.Collisions.{folder}", calls);
        }
    }

    [Fact]
    public async Task BehindLicence_PayloadSyncKeepsSubfolders_ManifestStampIsWritten()
    {
        _server.Put(Product.WindowsServer, HostYear.None, "ModelInventory/PELLADOR.Collisions.ModelInventory.dll", "worker", Old);
        _server.Put(Product.WindowsServer, HostYear.None, "workers.ps1", "script", Old);
        var staging = StubServer.TempDir();

        // A dummy token is used because no real login can succeed here; the server ignores the
        // header.
        await SoftInstallerSync.SyncWorkerPayloadAsync(staging, _server.Url, null, _log.Add, default, "token");
        await WorkerManifestStamp.WriteFromSoftInstallerAsync(_installRoot, _server.Url, _log.Add, default, "token");

        Assert.Equal("worker", File.ReadAllText(Path.Combine(staging, "ModelInventory", "PELLADOR.Collisions.ModelInventory.dll")));
        Assert.True(File.Exists(Path.Combine(staging, "workers.ps1")));
        // The stamp keeps the server's "/"-separated relative path.
        Assert.Contains("ModelInventory/PELLADOR.Collisions.ModelInventory.dll", File.ReadAllText(Path.Combine(_installRoot, WorkerManifestStamp.FileName)));
    }

    [Fact]
    public async Task BehindLicence_ServicesCreatedAndStartedWithConnectionString_PortsAwaited()
    {
        var registrar = new ServiceRegistrar(new SetupOptions { InstallRoot = _installRoot, ConnectionString = "Host=db" }, _log.Add);

        registrar.InstallAll(skipWorkerUpdater: false);

        var calls = File.ReadAllLines(_scLog);
        var inventory = Path.Combine(_installRoot, "ModelInventory", "PELLADOR.Collisions.ModelInventory.exe");
        // Only ModelInventory gets the connection string on its command line; the updater's
        // binPath has none.
        Assert.Contains($"create PELLADOR.Collisions.ModelInventory binPath= \"{inventory}\" --ConnectionStrings:Default \"Host=db\" start= auto", calls);
        Assert.Contains("start PELLADOR.Collisions.ModelInventory", calls);
        var updater = Path.Combine(_installRoot, "WorkerUpdater", "PELLADOR.Collisions.WorkerUpdater.exe");
        Assert.Contains($"create PELLADOR.Collisions.WorkerUpdater binPath= \"{updater}\" start= auto", calls);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        StubServer.WriteFile(Path.Combine(_installRoot, "NavisReport", "appsettings.json"), $$"""{ "Urls": "http://0.0.0.0:{{port}}" }""", Old);
        // Bounded to 30 seconds, so a port that is never reached fails the test instead of
        // hanging.
        await registrar.WaitForPortsAsync(default).WaitAsync(TimeSpan.FromSeconds(30));
        listener.Stop();
        Assert.Contains(_log, line => line.Contains($"NavisReport на порту {port}"));
    }

    [Fact]
    public async Task BehindLicence_OptionalNavisPluginWithoutManage_IsSkipped()
    {
        // With ProgramFiles pointing at an empty temp folder, there is no Navisworks Manage;
        // optional: true turns that into a logged skip with no exception.
        await new NavisPluginInstaller(new SetupOptions(), _log.Add).InstallOrUpdateAsync(default, optional: true);

        Assert.Contains("Navisworks Manage не найден — плагин CollisionsExport пропущен.", _log);
    }
}
