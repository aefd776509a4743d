/*
 * Gathers installer settings: Load starts from the JSON file beside the exe, or from the defaults
 * below, and then lets command-line switches override it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELLADOR.Installer;

public sealed class SetupOptions
{
    public const string SettingsFileName = "pellador.installer.settings.json";

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, and the converter
    /// reads enums by name, so "edition": "Full" sets Edition.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public InstallerEdition Edition { get; set; } = InstallerEdition.Full;
    public SetupRole Role { get; set; } = SetupRole.Revit;
    public string InstallRoot { get; set; } = @"C:\PELLADOR\Worker";
    public string ApiBaseUrl { get; set; } = PluginApiSettings.DefaultApiBaseUrl;
    public string SoftInstallerBaseUrl { get; set; } = SoftInstallerSync.DefaultBaseUrl;
    public string ConnectionString { get; set; } = string.Empty;
    public string LicenseUsername { get; set; } = string.Empty;
    public string? LicensePassword { get; set; }

    /// <summary>The /update run: only the worker services are updated, without the wizard.</summary>
    public bool UpdateWorkersOnly { get; set; }

    /// <summary>
    /// The settings file beside the exe first, when it exists; then /licenseUser NAME,
    /// /licensePassword PASSWORD and /update from the command line.
    /// </summary>
    public static SetupOptions Load(string[] args)
    {
        var path = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        // A file whose content is the JSON null gives the defaults; a malformed file throws.
        var options = File.Exists(path)
            ? JsonSerializer.Deserialize<SetupOptions>(File.ReadAllText(path), JsonOptions) ?? new SetupOptions()
            : new SetupOptions();

        for (var i = 0; i < args.Length; i++)
        {
            // Switches are matched case-insensitively and unknown arguments are skipped; a value
            // switch with nothing after it matches no case and is ignored.
            switch (args[i].ToLowerInvariant())
            {
                case "/update":
                    // /update forces the Worker role over whatever the file set.
                    options.Role = SetupRole.Worker;
                    options.UpdateWorkersOnly = true;
                    break;
                case "/licenseuser" when i + 1 < args.Length:
                    // ++i consumes the value, so in "/licenseUser /update" the name becomes
                    // "/update" and no update run starts.
                    options.LicenseUsername = args[++i];
                    break;
                case "/licensepassword" when i + 1 < args.Length:
                    options.LicensePassword = args[++i];
                    break;
            }
        }

        return options;
    }
}
