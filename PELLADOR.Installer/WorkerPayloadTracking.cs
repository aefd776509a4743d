namespace PELLADOR.Installer;

/// <summary>The Worker payload's folders, and the marker assembly that each worker must ship.</summary>
public static class WorkerPayloadTracking
{
    public static readonly string[] WorkerFolderNames = ["ModelActualization", "ModelInventory", "NavisReport", "WorkerUpdater"];

    public static readonly (string FolderName, string FileName)[] RequiredWorkers =
        WorkerFolderNames.Where(static f => f != "WorkerUpdater").Select(static f => (f, $"PELLADOR.Collisions.{f}.dll")).ToArray();
}
