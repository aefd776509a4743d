namespace PELLADOR.Installer;

/// <summary>The installer builds: Full ships every role, Bim (PELLADOR.Installer.Bim) only the CAD plug-ins.</summary>
public enum InstallerEdition
{
    Full,
    Bim
}
