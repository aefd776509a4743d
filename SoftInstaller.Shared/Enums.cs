/*
 * Defines the products, the host release years and the per-file sync actions that the planner and
 * year lookup use.
 */
namespace SoftInstaller.Shared;

public enum Product
{
    Revit = 1,
    Navisworks = 2,
    Tekla = 3,
    WindowsServer = 4
}

public enum HostYear
{
    /// <summary>
    /// None is the only year Windows Server accepts.
    /// </summary>
    None = 0,
    R20 = 20,
    R21 = 21,
    R22 = 22,
    R23 = 23,
    R24 = 24,
    R25 = 25,
    R26 = 26
}

public enum SyncAction
{
    Download = 1,
    Delete = 2,
    Keep = 3
}
