namespace PELLADOR.Installer;

/// <summary>What the installer sets up: a CAD plug-in or the server's Worker services.</summary>
public enum SetupRole
{
    Revit,
    Tekla,
    Navis,
    Worker
}
