using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Installer;

/// <summary>An installed CAD host; HostYear is null for a year that SoftInstaller does not serve.</summary>
public sealed record DetectedHost(int Year, string InstallPath, HostYear? HostYear)
{
    public bool SoftInstallerSupported => HostYear.HasValue;
}

/// <summary>
/// Finds Autodesk hosts as folders "Autodesk\&lt;product&gt; &lt;year&gt;" holding the product's exe, under the
/// folder that the ProgramFiles environment variable names.
/// </summary>
public static class HostDetection
{
    public static IReadOnlyList<DetectedHost> DetectRevit() => Detect("Revit", "Revit.exe");

    public static IReadOnlyList<DetectedHost> DetectNavisworksManage() => Detect("Navisworks Manage", "Roamer.exe");

    private static IReadOnlyList<DetectedHost> Detect(string productFolder, string exeName)
    {
        var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        var autodesk = Path.Combine(programFiles ?? string.Empty, "Autodesk");
        if (string.IsNullOrWhiteSpace(programFiles) || !Directory.Exists(autodesk))
            return [];

        var prefix = productFolder + " ";
        var hosts = new List<DetectedHost>();
        foreach (var dir in Directory.EnumerateDirectories(autodesk, prefix + "*"))
        {
            if (int.TryParse(Path.GetFileName(dir)[prefix.Length..], out var year) && File.Exists(Path.Combine(dir, exeName)))
                hosts.Add(new DetectedHost(year, dir, PluginBootstrap.TryMapCadYear(year)));
        }

        return hosts.OrderBy(static h => h.Year).ToArray();
    }
}
