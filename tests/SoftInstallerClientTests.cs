/*
 * Exercises SoftInstallerApiClient, PluginBootstrap, PluginFolderUpdater and the DI registration,
 * mostly against an in-process StubServer; the last test swaps in a handler that answers a fixed
 * plan. Publishing, manifests, sync plans and file transfer are checked through the files and
 * write times left on disk.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Tests;

public class SoftInstallerClientTests
{
    private static readonly DateTime Old = new(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime New = new(2024, 6, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task PublishFolder_ThenManifestListsItsFilesWithSizesAndTimes()
    {
        await using var server = await StubServer.StartAsync();
        var build = StubServer.TempDir();
        StubServer.WriteFile(Path.Combine(build, "Main.dll"), "main", Old);
        // After publishing, only Main.dll is listed, so readme.txt is left out.
        StubServer.WriteFile(Path.Combine(build, "readme.txt"), "not published", Old);

        await server.Client.PublishFolderAsync(Product.Revit, HostYear.R24, build);
        var manifest = await server.Client.GetManifestAsync(Product.Revit, HostYear.R24);

        var file = Assert.Single(manifest!.Files);
        // Size 4 is the byte length of "main", and the file's write time Old reaches the server
        // unchanged.
        Assert.Equal(new FileManifestEntry("Main.dll", 4, Old), file);
        // HostYear comes back as the enum name because the server writes enums as strings.
        Assert.Equal("R24", manifest.HostYear);
    }

    [Fact]
    public async Task SyncFolder_DownloadsDeletesKeepsAndLeavesExcludedNames()
    {
        await using var server = await StubServer.StartAsync();
        var local = StubServer.TempDir();
        foreach (var name in new[] { "old.dll", "newer.dll", "excluded.dll" })
            server.Put(Product.Navisworks, HostYear.R23, name, "server", New.AddDays(-1));
        server.Put(Product.Navisworks, HostYear.R23, "serverOnly.dll", "server", New);
        StubServer.WriteFile(Path.Combine(local, "old.dll"), "local", Old);
        StubServer.WriteFile(Path.Combine(local, "newer.dll"), "local", New);
        StubServer.WriteFile(Path.Combine(local, "excluded.dll"), "local", Old);
        StubServer.WriteFile(Path.Combine(local, "localOnly.dll"), "local", Old);

        // The exclusion "sub/excluded.dll" still covers the root file excluded.dll, which is left
        // alone and is missing from the applied list.
        var applied = await server.Client.SyncFolderAsync(Product.Navisworks, HostYear.R23, local, excludeFileNames: ["sub/excluded.dll"]);

        Assert.Equal(["localOnly.dll:Delete", "newer.dll:Keep", "old.dll:Download", "serverOnly.dll:Download"],
            applied.Select(i => $"{i.FileName}:{i.Action}"));
        Assert.Equal("server", File.ReadAllText(Path.Combine(local, "old.dll")));
        // A download takes the server's write time, not the moment of download.
        Assert.Equal(New.AddDays(-1), File.GetLastWriteTimeUtc(Path.Combine(local, "old.dll")));
        Assert.Equal(New, File.GetLastWriteTimeUtc(Path.Combine(local, "serverOnly.dll")));
        Assert.False(File.Exists(Path.Combine(local, "localOnly.dll")));
        Assert.Equal("local", File.ReadAllText(Path.Combine(local, "newer.dll")));
        Assert.Equal("local", File.ReadAllText(Path.Combine(local, "excluded.dll")));
    }

    [Fact]
    public async Task DeleteServerFile_RemovesItFromTheManifest()
    {
        await using var server = await StubServer.StartAsync();
        // A name with "/" is sent escaped, and the server splits it back into folders.
        server.Put(Product.WindowsServer, HostYear.None, "ModelInventory/a.dll", "a", Old);
        server.Put(Product.WindowsServer, HostYear.None, "b.dll", "b", Old);

        await server.Client.DeleteServerFileAsync(Product.WindowsServer, HostYear.None, "ModelInventory/a.dll");

        var manifest = await server.Client.GetManifestAsync(Product.WindowsServer, HostYear.None);
        Assert.Equal(["b.dll"], manifest!.Files.Select(f => f.FileName));
    }

    [Fact]
    public async Task UpdateAndLoadMain_OnHostUiThread_SyncsFromSettingsUrlThenLoadsMain_EachFolderResolves()
    {
        await using var server = await StubServer.StartAsync();
        var pluginDir = StubServer.TempDir();
        // The loader's own folder is the plug-in folder, and the settings file beside it gives the
        // server URL to sync from.
        var loaderPath = Path.Combine(pluginDir, "Loader.Test.dll");
        StubServer.EmitAssembly(loaderPath);
        File.WriteAllText(Path.Combine(pluginDir, PluginBootstrap.SoftInstallerSettingsFileName), $"{{ \"baseUrl\": \"{server.Url}\" }}");
        var published = StubServer.TempDir();
        StubServer.EmitAssembly(Path.Combine(published, "Main.Test.dll"), "MainTest.Entry");
        StubServer.EmitAssembly(Path.Combine(published, "Dependency.Test.dll"));
        // Published under R25, the year that TryMapCadYear(2025) returns.
        await server.Client.PublishFolderAsync(Product.Revit, HostYear.R25, published);

        // The host's UI thread: blocked in the call, it runs nothing posted to it.
        var loaded = new TaskCompletionSource<System.Reflection.Assembly>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            // Installed on this thread, so an await in UpdateAndLoadMain that resumed on the
            // captured context would never continue.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            try
            {
                loaded.SetResult(PluginBootstrap.UpdateAndLoadMain(
                    Product.Revit, PluginBootstrap.TryMapCadYear(2025), "Main.Test.dll", System.Reflection.Assembly.LoadFrom(loaderPath)));
            }
            catch (Exception ex)
            {
                loaded.SetException(ex);
            }
        }) { IsBackground = true }.Start();
        // RunContinuationsAsynchronously keeps this await off the simulated UI thread, and the
        // 30-second bound turns a hang into a TimeoutException.
        var main = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // Main.Test.dll was downloaded into the plug-in folder and loaded from there.
        Assert.Equal(Path.Combine(pluginDir, "Main.Test.dll"), main.Location);
        Assert.Equal("MainTest.Entry", PluginBootstrap.CreateInstance(main, "MainTest.Entry").GetType().FullName);
        // The loader survives the sync although the server does not list it.
        Assert.True(File.Exists(loaderPath));

        // A second product from another folder: the first one's dependencies still resolve.
        var otherDir = StubServer.TempDir();
        StubServer.EmitAssembly(Path.Combine(otherDir, "OtherLoader.Test.dll"));
        StubServer.EmitAssembly(Path.Combine(otherDir, "OtherMain.Test.dll"));
        // This folder holds no settings file and the host year is null, yet the call returns.
        PluginBootstrap.UpdateAndLoadMain(
            Product.Navisworks, null, "OtherMain.Test.dll", System.Reflection.Assembly.LoadFrom(Path.Combine(otherDir, "OtherLoader.Test.dll")));
        // Loading by name still finds Dependency.Test in the first plug-in folder after the second
        // product was set up.
        Assert.Equal(Path.Combine(pluginDir, "Dependency.Test.dll"), System.Reflection.Assembly.Load("Dependency.Test").Location);
    }

    [Fact]
    public void TrySync_UnsupportedYearOrUnreachableServer_GivesEmptyList()
    {
        var dir = StubServer.TempDir();
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Takes a free port and closes it again, so connections to this URL are refused.
        var closedUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // WindowsServer with R24 is an unsupported pair, and the Revit call cannot connect; both
        // give an empty list rather than an exception.
        Assert.Empty(PluginFolderUpdater.TrySync(Product.WindowsServer, HostYear.R24, dir, closedUrl));
        Assert.Empty(PluginFolderUpdater.TrySync(Product.Revit, HostYear.R24, dir, closedUrl, timeout: TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task AddSoftInstallerApiClient_ResolvesClientThatReachesServer()
    {
        await using var server = await StubServer.StartAsync();
        server.Put(Product.Tekla, HostYear.R26, "t.dll", "t", Old);
        using var provider = new ServiceCollection()
            .AddSoftInstallerApiClient(new Uri(server.Url + "/"), "publish-key")
            .BuildServiceProvider();

        var manifest = await provider.GetRequiredService<SoftInstallerApiClient>().GetManifestAsync(Product.Tekla, HostYear.R26);

        Assert.Equal("t.dll", Assert.Single(manifest!.Files).FileName);
    }

    [Fact]
    public async Task SyncFolder_SkipsPlanNamesThatLeaveTheFolder()
    {
        var root = StubServer.TempDir();
        var local = Path.Combine(root, "plugin");
        using var http = new HttpClient(new PlanHandler()) { BaseAddress = new Uri("http://plan.test/") };

        var applied = await new SoftInstallerApiClient(http).SyncFolderAsync(Product.Revit, HostYear.R24, local);

        // Only inside.dll is applied: "../evil.dll" would leave the folder and is skipped, so
        // nothing lands in its parent.
        Assert.Equal(["inside.dll"], applied.Select(i => i.FileName));
        Assert.False(File.Exists(Path.Combine(root, "evil.dll")));
    }

    /// <summary>
    /// Post does nothing; Send is not overridden, so the base class runs it at once on the caller's
    /// thread.
    /// </summary>
    private sealed class BlockedUiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
        }
    }

    /// <summary>Answers a plan that names one file outside the folder, and any file with a body.</summary>
    private sealed class PlanHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The POST is the sync-plan request and gets the plan; every other request, here the
            // file download, gets the body "file".
            var body = request.Method == HttpMethod.Post
                ? """{"product":"Revit","hostYear":"R24","plan":[{"fileName":"../evil.dll","action":"Download"},{"fileName":"inside.dll","action":"Download"}]}"""
                : "file";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
