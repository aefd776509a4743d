/*
 * Immutable record holding one file's name, size in bytes and last write time.
 */
namespace SoftInstaller.Shared;

public sealed record FileManifestEntry(
    string FileName,
    long SizeBytes,
    DateTimeOffset LastWriteTimeUtc);
