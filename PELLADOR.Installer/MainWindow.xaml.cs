/*
 * Runs an installer window that collects setup options, runs install or uninstall through
 * SetupRunner, and includes a helper that lays out a plugin bundle under the user's roaming
 * application data folder. The window is built from a SetupOptions instance and fills its fields
 * from it; saved license credentials fill only the fields still empty. Just before each action it
 * writes the edited fields back into that same instance. Actions go through RunBusyAsync, which
 * holds the _busy flag and the button state while the work runs and reports any failure to the log
 * and a message box. The bundle helper copies a built plugin into a per-year Contents folder and
 * writes a manifest listing the components for each year.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PELLADOR.Installer.Auth;
using PELLADOR.Wpf.Library.Wpf;

namespace PELLADOR.Installer;

public partial class MainWindow : PELLADORBaseWindow
{
    /// <summary>
    /// ApplyUiToOptions writes into this same instance before each run, and SetupRunner reads the
    /// values from there.
    /// </summary>
    private readonly SetupOptions _options;
    /// <summary>
    /// Created for each run in RunBusyAsync and disposed in its finally block; it is null between
    /// runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while an action runs; the click handlers return early on it, and UpdateActionButtons
    /// disables the buttons while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Re-entrancy guard for SyncPluginApiBoxes.
    /// </summary>
    private bool _syncingPluginApi;

    public MainWindow(SetupOptions options)
    {
        _options = options;
        // InitializeComponent must run first so the named controls exist before they are filled
        // below.
        InitializeComponent();
        Title = InstallerEditions.WindowTitle(options.Edition);

        InstallRootBox.Text = options.InstallRoot;
        ConnectionStringBox.Text = options.ConnectionString;
        LicenseUsernameBox.Text = options.LicenseUsername;
        // The password box is set only from a non-empty option, so an empty option leaves it blank
        // for the saved credential below to fill.
        if (!string.IsNullOrEmpty(options.LicensePassword))
            LicensePasswordBox.Text = options.LicensePassword;

        // Saved credentials fill only the fields that are still empty, so values passed in through
        // options take priority.
        var savedLicense = LicenseCredentialStore.TryLoad(options.InstallRoot);
        if (savedLicense.HasValue)
        {
            if (string.IsNullOrWhiteSpace(LicenseUsernameBox.Text))
                LicenseUsernameBox.Text = savedLicense.Value.Username;
            if (string.IsNullOrEmpty(LicensePasswordBox.Text))
                LicensePasswordBox.Text = savedLicense.Value.Password;
        }

        var api = PluginApiSettings.Normalize(options.ApiBaseUrl);
        WorkerApiBaseBox.Text = api;
        RevitApiBaseBox.Text = api;
        TeklaApiBaseBox.Text = api;
        NavisApiBaseBox.Text = api;
        // The handlers are attached after the four boxes are filled, so the initial assignments do
        // not trigger syncing.
        WorkerApiBaseBox.TextChanged += SyncPluginApiBoxes;
        RevitApiBaseBox.TextChanged += SyncPluginApiBoxes;
        TeklaApiBaseBox.TextChanged += SyncPluginApiBoxes;
        NavisApiBaseBox.TextChanged += SyncPluginApiBoxes;

        // Tabs the edition does not allow are hidden before the initial tab is chosen.
        ApplyEditionTabs();

        // The requested role is used only if the edition allows it; otherwise the edition's
        // default role is used.
        var initialRole = InstallerEditions.Allows(options.Edition, options.Role)
            ? options.Role
            : InstallerEditions.DefaultRole(options.Edition);
        // This selection happens before the window is loaded, so RoleTabs_SelectionChanged returns
        // early; the next two calls do its work explicitly.
        RoleTabs.SelectedItem = TabForRole(initialRole);
        RefreshDetectedHosts();
        UpdateActionButtons();
    }

    /// <summary>
    /// Maps the selected tab to a role by reference; any other selection, including none, counts as
    /// Revit.
    /// </summary>
    private SetupRole CurrentRole =>
        ReferenceEquals(RoleTabs.SelectedItem, TeklaTab) ? SetupRole.Tekla
        : ReferenceEquals(RoleTabs.SelectedItem, NavisTab) ? SetupRole.Navis
        : ReferenceEquals(RoleTabs.SelectedItem, WorkerTab) ? SetupRole.Worker
        : SetupRole.Revit;

    private void ApplyEditionTabs()
    {
        SetTabVisible(RevitTab, InstallerEditions.Allows(_options.Edition, SetupRole.Revit));
        SetTabVisible(TeklaTab, InstallerEditions.Allows(_options.Edition, SetupRole.Tekla));
        SetTabVisible(NavisTab, InstallerEditions.Allows(_options.Edition, SetupRole.Navis));
        SetTabVisible(WorkerTab, InstallerEditions.Allows(_options.Edition, SetupRole.Worker));
    }

    private static void SetTabVisible(TabItem tab, bool visible)
    {
        tab.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the edited box's text into the other three boxes. Each assignment raises TextChanged
    /// again, and the flag makes those nested calls return at once. The finally block clears the
    /// flag even if an assignment throws.
    /// </summary>
    private void SyncPluginApiBoxes(object? sender, TextChangedEventArgs e)
    {
        if (_syncingPluginApi || sender is not TextBox source)
            return;

        _syncingPluginApi = true;
        try
        {
            var text = source.Text;
            if (!ReferenceEquals(source, WorkerApiBaseBox))
                WorkerApiBaseBox.Text = text;
            if (!ReferenceEquals(source, RevitApiBaseBox))
                RevitApiBaseBox.Text = text;
            if (!ReferenceEquals(source, TeklaApiBaseBox))
                TeklaApiBaseBox.Text = text;
            if (!ReferenceEquals(source, NavisApiBaseBox))
                NavisApiBaseBox.Text = text;
        }
        finally
        {
            _syncingPluginApi = false;
        }
    }

    /// <summary>
    /// Inverse of CurrentRole; any role without its own case falls back to the Revit tab.
    /// </summary>
    private TabItem TabForRole(SetupRole role) => role switch
    {
        SetupRole.Tekla => TeklaTab,
        SetupRole.Navis => NavisTab,
        SetupRole.Worker => WorkerTab,
        _ => RevitTab,
    };

    private void RoleTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised during construction; the constructor does this refresh itself.
        if (!IsLoaded)
            return;
        RefreshDetectedHosts();
        UpdateActionButtons();
    }

    /// <summary>
    /// Rebuilds the host lists on each call; each Navis host line goes into both the Navis tab and
    /// the Worker tab.
    /// </summary>
    private void RefreshDetectedHosts()
    {
        NavisHostsList.Items.Clear();
        WorkerNavisHostsList.Items.Clear();

        foreach (var host in HostDetection.DetectNavisworksManage())
        {
            var status = host.SoftInstallerSupported
                ? $"OK → SoftInstaller {host.HostYear}"
                : "нет SoftInstaller HostYear (нужны 2020–2026)";
            var line = $"{host.Year}: {host.InstallPath} — {status}";
            NavisHostsList.Items.Add(line);
            WorkerNavisHostsList.Items.Add(line);
        }

        // Only one list is checked, because both receive the same lines and are empty together.
        if (NavisHostsList.Items.Count == 0)
        {
            NavisHostsList.Items.Add("Navisworks Manage не найден.");
            WorkerNavisHostsList.Items.Add("Navisworks Manage не найден — плагин будет пропущен.");
        }

        RevitHostsList.Items.Clear();
        foreach (var host in HostDetection.DetectRevit())
        {
            var status = host.SoftInstallerSupported
                ? $"OK → SoftInstaller {host.HostYear}"
                : "нет SoftInstaller HostYear (нужны 2020–2026)";
            RevitHostsList.Items.Add($"{host.Year}: {host.InstallPath} — {status}");
        }

        if (RevitHostsList.Items.Count == 0)
            RevitHostsList.Items.Add("Revit не найден.");
    }

    /// <summary>
    /// Install and uninstall follow _busy for every role except Tekla, where both stay disabled.
    /// Only the uninstall caption differs between the roles.
    /// </summary>
    private void UpdateActionButtons()
    {
        switch (CurrentRole)
        {
            case SetupRole.Worker:
                InstallButton.IsEnabled = !_busy;
                UninstallButton.IsEnabled = !_busy;
                UninstallButton.Content = "Удалить службы";
                break;
            case SetupRole.Navis:
                InstallButton.IsEnabled = !_busy;
                UninstallButton.IsEnabled = !_busy;
                UninstallButton.Content = "Удалить плагин";
                break;
            case SetupRole.Revit:
                InstallButton.IsEnabled = !_busy;
                UninstallButton.IsEnabled = !_busy;
                UninstallButton.Content = "Удалить плагин";
                break;
            case SetupRole.Tekla:
                InstallButton.IsEnabled = false;
                UninstallButton.IsEnabled = false;
                UninstallButton.Content = "Удалить";
                break;
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Options are synced from the UI first, so SetupRunner sees the current field values; the
        // success box appears only if InstallOrUpdateAsync completes without throwing.
        ApplyUiToOptions();
        await RunBusyAsync(async ct =>
        {
            await SetupRunner.InstallOrUpdateAsync(_options, AppendLog, ct);
            MessageBox.Show(this, SetupRunner.SuccessMessage(_options.Role), Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Confirmation is asked before the options are synced, using the role of the selected tab.
        var confirm = MessageBox.Show(this,
            SetupRunner.UninstallConfirmText(CurrentRole),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        ApplyUiToOptions();
        // Uninstall runs synchronously inside the lambda, and the completed task lets it fit the
        // RunBusyAsync signature.
        await RunBusyAsync(ct =>
        {
            SetupRunner.Uninstall(_options, AppendLog);
            return Task.CompletedTask;
        });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => Close();

    private void ApplyUiToOptions()
    {
        // The base URL is reset to the default on every run, and the password is kept untrimmed
        // while the other text fields are trimmed.
        _options.Role = CurrentRole;
        _options.SoftInstallerBaseUrl = SoftInstallerSync.DefaultBaseUrl;
        _options.ConnectionString = ConnectionStringBox.Text.Trim();
        _options.InstallRoot = InstallRootBox.Text.Trim();
        _options.LicenseUsername = LicenseUsernameBox.Text.Trim();
        _options.LicensePassword = LicensePasswordBox.Text;
        switch (CurrentRole)
        {
            case SetupRole.Worker:
                _options.ApiBaseUrl = PluginApiSettings.Normalize(WorkerApiBaseBox.Text);
                break;
            // All plugin roles read the Revit box; SyncPluginApiBoxes keeps the four boxes
            // identical, so any one of them gives the same value.
            case SetupRole.Revit or SetupRole.Tekla or SetupRole.Navis:
                _options.ApiBaseUrl = PluginApiSettings.Normalize(RevitApiBaseBox.Text);
                break;
        }
    }

    private async Task RunBusyAsync(Func<CancellationToken, Task> action)
    {
        _busy = true;
        // With _busy set, this disables the buttons; the two lines after it also cover any role
        // the switch might leave untouched.
        UpdateActionButtons();
        InstallButton.IsEnabled = false;
        UninstallButton.IsEnabled = false;
        _cts = new CancellationTokenSource();

        try
        {
            await action(_cts.Token);
        }
        catch (Exception ex)
        {
            // A failure in the action is logged and shown here rather than propagated out of the
            // async void click handlers.
            AppendLog($"ОШИБКА: {ex.Message}");
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after both success and failure, so the buttons come back and the token source
            // is released.
            _busy = false;
            _cts.Dispose();
            _cts = null;
            UpdateActionButtons();
        }
    }

    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // AppendLog is handed to SetupRunner as a callback, so it may be called off the UI thread.
        // Invoke marshals the call synchronously, and the re-entered call formats its own
        // timestamp.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendLog(message));
            return;
        }

        // The newline is added only between entries, so the log never starts with a blank line.
        if (LogBox.Text.Length > 0)
            LogBox.AppendText(Environment.NewLine);
        LogBox.AppendText(line);
        LogBox.ScrollToEnd();
    }
}

internal static class NavisApplicationPluginBundle
{
    public const string BundleFolderName = "PELLADOR.Navis.CollisionsExport.bundle";
    public const string MainAssemblyFileName = "PELLADOR.Navis.CollisionsExport.dll";
    public const string ClashExportPluginId = "PELLADOR.Navis.CollisionsExport";
    public const string ClashMatrixImportPluginId = "PELLADOR.ClashMatrixImport";

    public static string GetBundleRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "ApplicationPlugins", BundleFolderName);

    /// <summary>
    /// For example, year 2024 gives the bundle root followed by Contents\2024.
    /// </summary>
    public static string GetContentDirectory(int navisYear) =>
        Path.Combine(GetBundleRoot(), "Contents", navisYear.ToString());

    /// <summary>
    /// Copies the main assembly and its optional companion files into targetDir, and puts the
    /// dependency DLLs in a lib subfolder.
    /// </summary>
    public static void DeployFromSource(string sourceDir, string targetDir)
    {
        var mainSource = ResolveMainAssembly(sourceDir)
            ?? throw new FileNotFoundException(
                $"Не найден {MainAssemblyFileName}. Нужна сборка того же года Navis, что и csproj (R20–R26), либо файлы SoftInstaller.",
                MainAssemblyFileName);
        // Companion files and libraries are looked up beside wherever the main assembly was found,
        // not necessarily in sourceDir.
        var libSource = Path.GetDirectoryName(mainSource)!;

        // Deleting first makes each deploy a full replace, so files from an earlier deploy do not
        // survive.
        if (Directory.Exists(targetDir))
            Directory.Delete(targetDir, recursive: true);

        Directory.CreateDirectory(targetDir);

        CopyFile(Path.Combine(libSource, MainAssemblyFileName), targetDir);
        CopyIfExists(Path.Combine(libSource, "PELLADOR.Navis.CollisionsExport.pdb"), targetDir);
        CopyIfExists(Path.Combine(libSource, "collisions-export.settings.json"), targetDir);
        CopyIfExists(Path.Combine(libSource, "softinstaller.settings.json"), targetDir);

        var libTarget = Path.Combine(targetDir, "lib");
        Directory.CreateDirectory(libTarget);

        // When a lib folder exists, it is copied whole with its subfolders and the fallback below
        // is skipped.
        var libSourceDir = Path.Combine(libSource, "lib");
        if (Directory.Exists(libSourceDir))
        {
            CopyDirectoryFiles(libSourceDir, libTarget);
            return;
        }

        // Fallback: every top-level DLL beside the main assembly goes into lib, except the main
        // assembly itself and the listed shared DLL, compared case-insensitively.
        foreach (var file in Directory.EnumerateFiles(libSource, "*.dll"))
        {
            var name = Path.GetFileName(file);
            if (string.Equals(name, MainAssemblyFileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "PELLADOR.NavisPlugins.dll", StringComparison.OrdinalIgnoreCase))
                continue;
            File.Copy(file, Path.Combine(libTarget, name), overwrite: true);
        }
    }

    /// <summary>
    /// PackageContents.xml под %AppData%\Autodesk\ApplicationPlugins\... (не в установочной папке).
    /// </summary>
    public static void WritePackageContents(IEnumerable<int> navisYears)
    {
        // Years outside 2020 to 2035 are dropped, duplicates removed and the rest sorted; for
        // example, 2024, 2019, 2022, 2024 becomes 2022, 2024.
        var years = navisYears.Where(y => y >= 2020 && y <= 2035).Distinct().OrderBy(y => y).ToArray();
        if (years.Length == 0)
            throw new InvalidOperationException("No Navisworks years found for PackageContents.xml.");

        // Only the bundle root is created here; the manifest does not check that each year's
        // Contents folder exists.
        Directory.CreateDirectory(GetBundleRoot());

        var lines = new List<string>
        {
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
            "<ApplicationPackage SchemaVersion=\"1.0\" AutodeskProduct=\"Navisworks\" Name=\"PELLADOR Navis Collisions Export\" Description=\"PELLADOR clash export and clash matrix import\" AppVersion=\"1.0.0\" ProductType=\"Application\">",
            "  <CompanyDetails Name=\"PELLADOR\" Url=\"https://vendor.example\" Email=\"support@vendor.example\" />",
        };

        foreach (var year in years)
        {
            // For 2024 this gives Nw21, which is used as both SeriesMin and SeriesMax, so each
            // block targets exactly one series.
            var nw = "Nw" + (year - 2003);
            // The module path points into the per-year folder that GetContentDirectory lays out.
            var module = $"./Contents/{year}/{MainAssemblyFileName}";
            lines.Add($"  <Components Description=\"Navisworks {year}\">");
            lines.Add($"    <RuntimeRequirements OS=\"Win64\" Platform=\"NAVMAN|NAVSIM\" SeriesMin=\"{nw}\" SeriesMax=\"{nw}\" />");
            // Both entries load the same assembly and differ only by AppName.
            lines.Add($"    <ComponentEntry AppName=\"{ClashExportPluginId}\" AppType=\"ManagedPlugin\" ModuleName=\"{module}\" AppDescription=\"PELLADOR Clash Export\" />");
            lines.Add($"    <ComponentEntry AppName=\"{ClashMatrixImportPluginId}\" AppType=\"ManagedPlugin\" ModuleName=\"{module}\" AppDescription=\"PELLADOR Clash Matrix Import\" />");
            lines.Add("  </Components>");
        }

        lines.Add("</ApplicationPackage>");
        // UTF8Encoding(false) writes no byte-order mark; any existing manifest is overwritten.
        File.WriteAllLines(Path.Combine(GetBundleRoot(), "PackageContents.xml"), lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Folder names that do not parse to a positive integer become 0 and are dropped; for example,
    /// 2022, 2025 and backup give 2022, 2025.
    /// </summary>
    public static IReadOnlyList<int> ListInstalledContentYears()
    {
        var contentsRoot = Path.Combine(GetBundleRoot(), "Contents");
        if (!Directory.Exists(contentsRoot))
            return Array.Empty<int>();

        return Directory.EnumerateDirectories(contentsRoot)
            .Select(Path.GetFileName)
            .Select(name => int.TryParse(name, out var year) ? year : 0)
            .Where(year => year > 0)
            .OrderBy(year => year)
            .ToArray();
    }

    /// <summary>
    /// A file directly in sourceDir wins. Otherwise the search is recursive, and paths inside a lib
    /// folder sort last, so sourceDir\2024\x.dll beats sourceDir\lib\x.dll. It returns null when
    /// nothing matches, which DeployFromSource turns into FileNotFoundException.
    /// </summary>
    private static string? ResolveMainAssembly(string sourceDir)
    {
        var flatPath = Path.Combine(sourceDir, MainAssemblyFileName);
        if (File.Exists(flatPath))
            return flatPath;

        return Directory.EnumerateFiles(sourceDir, MainAssemblyFileName, SearchOption.AllDirectories)
            .OrderBy(path => path.Contains($"{Path.DirectorySeparatorChar}lib{Path.DirectorySeparatorChar}") ? 1 : 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keeps each file's path relative to source and creates any missing subfolders before copying.
    /// </summary>
    private static void CopyDirectoryFiles(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>
    /// Keeps the source file name and overwrites an existing file with that name.
    /// </summary>
    private static void CopyFile(string source, string targetDir)
    {
        File.Copy(source, Path.Combine(targetDir, Path.GetFileName(source)), overwrite: true);
    }

    /// <summary>
    /// A missing optional file is skipped silently.
    /// </summary>
    private static void CopyIfExists(string source, string targetDir)
    {
        if (File.Exists(source))
            CopyFile(source, targetDir);
    }
}
