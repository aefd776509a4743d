/*
 * Pins installer helper rules: relative payload paths refuse "..", even percent-encoded; plug-in
 * API settings go to the given root and to the folder of the named assembly, a lib folder standing
 * for its parent; Navis package contents need a supported year.
 */
using PELLADOR.Installer;

namespace PELLADOR.Tests;

public class InstallerRulesTests
{
    [Fact]
    public void WorkerManifestRelativePath_RefusesDotDotEvenEscaped()
    {
        Assert.Throws<InvalidOperationException>(() => WorkerManifestRelativePath.Normalize("a/../b.dll"));
        Assert.Throws<InvalidOperationException>(() => WorkerManifestRelativePath.Normalize("%2e%2e/b.dll"));
        // Backslashes become "/" and empty segments vanish: @"\a\\b.dll\" gives "a/b.dll".
        Assert.Equal("a/b.dll", WorkerManifestRelativePath.Normalize(@"\a\\b.dll\"));
    }

    [Fact]
    public void PluginApiSettings_WritesInRootAndBesideAssembly_LibGivesParentFolder()
    {
        var dir = StubServer.TempDir();
        StubServer.WriteFile(Path.Combine(dir, "X", "lib", "a.dll"), "", DateTime.UtcNow);

        PluginApiSettings.WriteNearPlugin(dir, "s.json", " http://api.test/ ", _ => { }, "a.dll");

        Assert.True(File.Exists(Path.Combine(dir, "s.json")));
        Assert.Contains("\"apiBaseUrl\": \"http://api.test\"", File.ReadAllText(Path.Combine(dir, "X", "s.json")));
        Assert.False(File.Exists(Path.Combine(dir, "X", "lib", "s.json")));
    }

    [Fact]
    public void WritePackageContents_RefusesNoYearInRange()
        => Assert.Throws<InvalidOperationException>(() => NavisApplicationPluginBundle.WritePackageContents([2019, 2040]));
}
