/*
 * Immutable record pairing a file's sync action with nullable server and local write times and
 * sizes.
 */
namespace SoftInstaller.Shared;

public sealed record SyncPlanItem(
    string FileName,
    SyncAction Action,
    DateTimeOffset? ServerLastWriteTimeUtc,
    DateTimeOffset? LocalLastWriteTimeUtc,
    long? ServerSizeBytes,
    long? LocalSizeBytes);
