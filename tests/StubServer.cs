using System.Reflection;
using System.Reflection.Emit;
using Microsoft.AspNetCore.Builder;
using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Tests;

/// <summary>The SoftInstaller server stand-in, started in the test process on a free loopback port with its own root.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _http;

    private StubServer(WebApplication app, string root)
    {
        _app = app;
        Root = root;
        // With port 0, Urls holds the bound address only after StartAsync, which is why the
        // constructor runs after the start.
        Url = app.Urls.First();
        _http = new HttpClient { BaseAddress = new Uri(Url + "/") };
        Client = new SoftInstallerApiClient(_http);
    }

    public string Root { get; }
    public string Url { get; }
    public SoftInstallerApiClient Client { get; }

    public static async Task<StubServer> StartAsync()
    {
        var root = TempDir();
        // --root feeds the "root" setting that Build reads, so each server gets its own temp
        // folder; the log level keeps test output quiet.
        var app = SoftInstallerServer.Build(["--urls", "http://127.0.0.1:0", "--root", root, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new StubServer(app, root);
    }

    /// <summary>Puts a file straight into the server's folder for the product and host year.</summary>
    public string Put(Product product, HostYear hostYear, string relativePath, string content, DateTime lastWriteTimeUtc)
        => WriteFile(Path.Combine(Root, product.ToString(), hostYear.ToString(), relativePath), content, lastWriteTimeUtc);

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }

    public static string TempDir()
    {
        // Each call gives a new folder named by a GUID, and nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "pellador-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string WriteFile(string path, string content, DateTime lastWriteTimeUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // The time is set after writing, since writing the file changes it.
        File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        return path;
    }

    /// <summary>Saves a small assembly, with one public type when a name is given.</summary>
    public static void EmitAssembly(string path, string? typeName = null)
    {
        // The assembly is named after the file without its extension, so its identity matches its
        // file name.
        var name = Path.GetFileNameWithoutExtension(path);
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        var module = assembly.DefineDynamicModule(name);
        if (typeName is not null)
        {
            var type = module.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class);
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        assembly.Save(path);
    }
}
