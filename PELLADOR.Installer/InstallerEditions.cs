/*
 * Decides which setup roles an edition may install and names it for the window: Full allows every
 * role, Bim only Revit, Tekla and Navis, and any other edition none.
 */
namespace PELLADOR.Installer;

public static class InstallerEditions
{
    public static bool Allows(InstallerEdition edition, SetupRole role) => edition switch
    {
        InstallerEdition.Full => true,
        InstallerEdition.Bim => role is SetupRole.Revit or SetupRole.Tekla or SetupRole.Navis,
        _ => false
    };

    /// <summary>
    /// The edition is ignored, so every edition starts on Revit.
    /// </summary>
    public static SetupRole DefaultRole(InstallerEdition edition) => SetupRole.Revit;

    public static string DisplayName(InstallerEdition edition) => edition switch
    {
        InstallerEdition.Bim => "PELLADOR BIM (плагины Revit, Tekla, Navisworks)",
        _ => "PELLADOR (плагины и сервер)"
    };

    public static string WindowTitle(InstallerEdition edition) => $"Установка {DisplayName(edition)}";
}
