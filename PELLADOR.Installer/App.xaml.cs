using System.Windows;

namespace PELLADOR.Installer;

/// <summary>
/// The start: the wizard window, or with /update the worker update without a window, whose exit
/// code tells the calling script how it ended.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = SetupOptions.Load(e.Args);
        if (!options.UpdateWorkersOnly)
        {
            new MainWindow(options).Show();
            return;
        }

        try
        {
            await SetupRunner.InstallOrUpdateAsync(options, Console.WriteLine, CancellationToken.None);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"ОШИБКА: {ex.Message}");
            Shutdown(1);
        }
    }
}
