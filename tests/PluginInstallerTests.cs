/*
 * Runs SetupRunner for the Revit and Navisworks roles against an in-process StubServer, with
 * ProgramFiles pointed at a temp folder where AddHost fakes host installs. The "Environment"
 * collection is shared with WorkerTests, and xUnit never runs two tests of one collection in
 * parallel, which matters because these tests change process-wide environment variables. xUnit
 * makes a new instance for each test, so the constructor gives every test fresh folders.
 */
using PELLADOR.Installer;
using SoftInstaller.Shared;

namespace PELLADOR.Tests;

/// <summary>Runs SetupRunner as App and the window do, with ProgramFiles and the profile folder in temp.</summary>
[Collection("Environment")]
public class PluginInstallerTests
{
    /// <summary>
    /// A fixed UTC write time for every file the tests create.
    /// </summary>
    private static readonly DateTime Old = new(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private readonly string _programFiles = StubServer.TempDir();
    private readonly List<string> _log = [];

    public PluginInstallerTests()
    {
        // Set per instance, so each test sees its own ProgramFiles and profile folder.
        Environment.SetEnvironmentVariable("ProgramFiles", _programFiles);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", StubServer.TempDir());
    }

    /// <summary>
    /// The fake host is an empty exe under ProgramFiles/Autodesk/folder; the tests below show that
    /// this is enough for SetupRunner to find the host.
    /// </summary>
    private void AddHost(string folder, string exe) => StubServer.WriteFile(Path.Combine(_programFiles, "Autodesk", folder, exe), "", Old);

    [Fact]
    public async Task RevitInstall_SyncsEachSupportedRevit_WritesSettingsAndAddin()
    {
        await using var server = await StubServer.StartAsync();
        var options = new SetupOptions { Role = SetupRole.Revit, SoftInstallerBaseUrl = server.Url, ApiBaseUrl = "http://api.test/" };
        // With no Revit folder yet, the install fails with a message naming the missing Revit.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(options, _log.Add, default));
        Assert.Contains("не найден Autodesk Revit", none.Message);

        AddHost("Revit 2024", "Revit.exe");
        // 2019 is below the supported R20–R26 range, so that install is only logged as skipped and
        // gets no plug-in folder.
        AddHost("Revit 2019", "Revit.exe");
        // Only the server's R24 folder has files, and they land in the 2024 plug-in folder.
        server.Put(Product.Revit, HostYear.R24, RevitPluginInstaller.LoaderAssemblyFileName, "loader", Old);
        server.Put(Product.Revit, HostYear.R24, "PELLADOR.Collisions.UI.dll", "ui", Old);
        await SetupRunner.InstallOrUpdateAsync(options, _log.Add, default);

        var dir = RevitPluginInstaller.GetPluginDirectory(2024);
        Assert.Equal("ui", File.ReadAllText(Path.Combine(dir, "PELLADOR.Collisions.UI.dll")));
        Assert.Contains(server.Url, File.ReadAllText(Path.Combine(dir, SoftInstallerSync.SettingsFileName)));
        Assert.Contains("http://api.test\"", File.ReadAllText(Path.Combine(dir, PluginApiSettings.RevitUiFileName)));
        // The .addin manifest names the loader by its full path inside the plug-in folder.
        Assert.Contains($"<Assembly>{Path.Combine(dir, RevitPluginInstaller.LoaderAssemblyFileName)}</Assembly>",
            File.ReadAllText(RevitPluginInstaller.GetAddinPath(2024)));
        Assert.Contains(_log, line => line.StartsWith("Пропуск Revit 2019"));
        Assert.False(Directory.Exists(RevitPluginInstaller.GetPluginDirectory(2019)));
    }

    [Fact]
    public void RevitUninstall_WithoutLog_RemovesPluginFolderAndAddin()
    {
        var dir = RevitPluginInstaller.GetPluginDirectory(2023);
        StubServer.WriteFile(Path.Combine(dir, "a.dll"), "a", Old);
        StubServer.WriteFile(RevitPluginInstaller.GetAddinPath(2023), "<RevitAddIns />", Old);

        // A null log is accepted.
        SetupRunner.Uninstall(new SetupOptions { Role = SetupRole.Revit }, log: null);

        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(RevitPluginInstaller.GetAddinPath(2023)));
    }

    [Fact]
    public async Task NavisInstall_DeploysYearWithLib_WritesSettingsAndPackageContents()
    {
        await using var server = await StubServer.StartAsync();
        AddHost("Navisworks Manage 2024", "Roamer.exe");
        server.Put(Product.Navisworks, HostYear.R24, NavisApplicationPluginBundle.MainAssemblyFileName, "main", Old);
        server.Put(Product.Navisworks, HostYear.R24, "Dependency.dll", "dependency", Old);

        await SetupRunner.InstallOrUpdateAsync(new SetupOptions { Role = SetupRole.Navis, SoftInstallerBaseUrl = server.Url }, _log.Add, default);

        var content = NavisApplicationPluginBundle.GetContentDirectory(2024);
        Assert.Equal("main", File.ReadAllText(Path.Combine(content, NavisApplicationPluginBundle.MainAssemblyFileName)));
        // The main assembly goes to the root of the content folder and every other file to its lib
        // subfolder.
        Assert.Equal("dependency", File.ReadAllText(Path.Combine(content, "lib", "Dependency.dll")));
        Assert.True(File.Exists(Path.Combine(content, SoftInstallerSync.SettingsFileName)));
        Assert.True(File.Exists(Path.Combine(content, PluginApiSettings.NavisExportFileName)));
        // A 2024 install writes SeriesMin="Nw21" into the bundle's PackageContents.xml.
        Assert.Contains("SeriesMin=\"Nw21\"", File.ReadAllText(Path.Combine(NavisApplicationPluginBundle.GetBundleRoot(), "PackageContents.xml")));
    }

    [Fact]
    public void NavisUninstall_RemovesBundle()
    {
        var root = NavisApplicationPluginBundle.GetBundleRoot();
        StubServer.WriteFile(Path.Combine(root, "PackageContents.xml"), "<ApplicationPackage />", Old);

        SetupRunner.Uninstall(new SetupOptions { Role = SetupRole.Navis }, _log.Add);

        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task Refusals_BimEditionRefusesWorker_TeklaBothWays()
    {
        var bim = new SetupOptions { Edition = InstallerEdition.Bim, Role = SetupRole.Worker };
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(bim, _log.Add, default));
        // The BIM edition refuses the Worker role, and the message names that edition.
        Assert.Contains(InstallerEditions.DisplayName(InstallerEdition.Bim), refused.Message);

        var tekla = new SetupOptions { Role = SetupRole.Tekla };
        // Tekla is refused by both install and uninstall even under the Full edition, whose Allows
        // accepts every role.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SetupRunner.InstallOrUpdateAsync(tekla, _log.Add, default));
        Assert.Throws<InvalidOperationException>(() => SetupRunner.Uninstall(tekla, _log.Add));
    }
}
