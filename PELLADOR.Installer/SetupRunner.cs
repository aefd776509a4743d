/*
 * Sends an install, update or uninstall request to the installer for the chosen role, and supplies
 * the user-facing texts for each role. Both entry points call EnsureRoleAllowed first, so a role
 * the build's edition excludes fails before any installer is created. The Tekla role and any
 * unknown value throw InvalidOperationException.
 */
namespace PELLADOR.Installer;

public static class SetupRunner
{
    public static Task InstallOrUpdateAsync(SetupOptions options, Action<string>? log, CancellationToken cancellationToken)
    {
        // This runs before the switch, so an excluded role is rejected by the edition check before
        // the Tekla or unknown-role branches are reached.
        EnsureRoleAllowed(options);
        return options.Role switch
        {
            SetupRole.Worker => new WorkerInstaller(options, log).InstallOrUpdateAsync(cancellationToken),
            SetupRole.Navis => new NavisPluginInstaller(options, log).InstallOrUpdateAsync(cancellationToken),
            SetupRole.Revit => new RevitPluginInstaller(options, log).InstallOrUpdateAsync(cancellationToken),
            SetupRole.Tekla => throw new InvalidOperationException("Установка Tekla пока не реализована."),
            _ => throw new InvalidOperationException($"Неизвестная роль: {options.Role}")
        };
    }

    public static void Uninstall(SetupOptions options, Action<string>? log)
    {
        EnsureRoleAllowed(options);
        switch (options.Role)
        {
            case SetupRole.Worker:
                // For the Worker role only the Windows services are removed. Files under the
                // install root stay, as UninstallConfirmText tells the user.
                new WorkerInstaller(options, log).UninstallServicesOnly();
                break;
            case SetupRole.Navis:
                new NavisPluginInstaller(options, log).Uninstall();
                break;
            case SetupRole.Revit:
                new RevitPluginInstaller(options, log).Uninstall();
                break;
            case SetupRole.Tekla:
                throw new InvalidOperationException("Удаление Tekla пока не реализовано.");
            default:
                throw new InvalidOperationException($"Неизвестная роль: {options.Role}");
        }
    }

    /// <summary>
    /// Roles without their own text, Tekla included, get the generic completion message.
    /// </summary>
    public static string SuccessMessage(SetupRole role)
    {
        return role switch
        {
            SetupRole.Worker => "Worker установлен и службы запущены. Плагин Navisworks — если Manage был на машине.",
            SetupRole.Navis => "Плагин Navisworks установлен / обновлён.",
            SetupRole.Revit => "Плагин Revit установлен / обновлён.",
            _ => "Установка завершена."
        };
    }

    public static string UninstallConfirmText(SetupRole role)
    {
        return role switch
        {
            SetupRole.Worker => "Удалить Windows-службы Worker? Файлы в папке установки останутся.",
            SetupRole.Navis => "Удалить плагин PELLADOR из всех найденных Navisworks Manage?",
            SetupRole.Revit => "Удалить плагин PELLADOR Collisions UI и .addin для найденных Revit?",
            _ => "Удалить?"
        };
    }

    private static void EnsureRoleAllowed(SetupOptions options)
    {
        // An allowed role returns silently. Otherwise the message names the edition by its display
        // name and the rejected role.
        if (InstallerEditions.Allows(options.Edition, options.Role))
            return;

        throw new InvalidOperationException(
            $"Сборка «{InstallerEditions.DisplayName(options.Edition)}» не устанавливает {options.Role}.");
    }
}
