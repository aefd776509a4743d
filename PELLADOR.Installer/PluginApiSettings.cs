/*
 * Writes a small JSON file holding the API base URL next to an installed plugin. The URL is
 * trimmed, trailing slashes are removed, and the built-in default replaces an empty value. The
 * file is then written to the plugin folder and beside each matching assembly found beneath it.
 */
namespace PELLADOR.Installer;

internal static class PluginApiSettings
{
    public const string DefaultApiBaseUrl = "https://collisions.vendor-api.example";

    public const string RevitUiFileName = "collisions-ui.settings.json";

    public const string NavisExportFileName = "collisions-export.settings.json";

    public static string Normalize(string? apiBaseUrl)
    {
        // Example: " srv/api// " becomes "srv/api"; null, whitespace or a lone "/" all fall back
        // to the default.
        var value = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(value) ? DefaultApiBaseUrl : value;
    }

    public static void WriteNearPlugin(
        string pluginDirectory,
        string settingsFileName,
        string? apiBaseUrl,
        Action<string> log,
        params string[] assemblyFileNames)
    {
        // The case-insensitive set means a folder reached both as the root entry and through an
        // assembly match is written only once.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(pluginDirectory, settingsFileName),
        };

        if (Directory.Exists(pluginDirectory))
        {
            foreach (var fileName in assemblyFileNames)
            {
                // Each assembly name is searched through all subfolders; a name with no matches
                // adds nothing.
                foreach (var assemblyPath in Directory.EnumerateFiles(
                             pluginDirectory,
                             fileName,
                             SearchOption.AllDirectories))
                {
                    var directory = Path.GetDirectoryName(assemblyPath);
                    if (string.IsNullOrWhiteSpace(directory))
                    {
                        continue;
                    }

                    // An assembly inside a folder named lib gets its settings one level up, e.g.
                    // root\Contents\lib\X.dll writes root\Contents\<settings file>.
                    if (string.Equals(Path.GetFileName(directory), "lib", StringComparison.OrdinalIgnoreCase))
                    {
                        directory = Directory.GetParent(directory)?.FullName ?? directory;
                    }

                    targets.Add(Path.Combine(directory, settingsFileName));
                }
            }
        }

        var json = BuildJson(apiBaseUrl);
        foreach (var path in targets)
        {
            // The root entry is added even when the plugin directory does not exist, so the folder
            // is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
            log($"  записан {path}");
        }
    }

    private static string BuildJson(string? apiBaseUrl)
    {
        // Backslashes are escaped before quotes so that backslashes added for quotes are not
        // doubled again; the output uses CRLF line breaks.
        var value = EscapeJson(Normalize(apiBaseUrl));
        return
            "{\r\n" +
            $"  \"apiBaseUrl\": \"{value}\"\r\n" +
            "}\r\n";
    }

    private static string EscapeJson(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }
}
