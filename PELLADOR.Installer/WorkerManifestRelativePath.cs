/*
 * Converts between local file paths and the slash-separated relative names used in sync manifests,
 * and rejects names with empty, dot, dot-dot or invalid segments.
 */
namespace PELLADOR.Installer;

internal static class WorkerManifestRelativePath
{
    public static string Normalize(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new InvalidOperationException("FileName is required.");

        // Percent-escapes are decoded first, so an encoded .. is rejected like a plain one.
        // Backslashes then become slashes and empty segments collapse, so \ModelInventory\\a.dll
        // gives ModelInventory/a.dll.
        fileName = Uri.UnescapeDataString(fileName);
        var trimmed = fileName.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new InvalidOperationException("FileName is required.");

        var segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            if (segment == "." || segment == "..")
                throw new InvalidOperationException("Relative path must not contain '.' or '..' segments.");
            if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException($"Invalid path segment: {segment}");
        }

        return string.Join('/', segments);
    }

    public static string FromLocalFile(string rootDirectory, string filePath)
    {
        var root = Path.GetFullPath(rootDirectory);
        var full = Path.GetFullPath(filePath);
        // A file outside the root throws. The remainder after the root, stripped of leading
        // separators, is normalized like a server name.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Path is outside root: {filePath}");

        var relative = full[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Normalize(relative);
    }

    public static string ToLocalPath(string rootDirectory, string relativePath)
    {
        // Server names are validated again here before being joined to the root with the
        // platform's separator.
        var normalized = Normalize(relativePath);
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parts = new string[1 + segments.Length];
        parts[0] = rootDirectory;
        Array.Copy(segments, 0, parts, 1, segments.Length);
        return Path.Combine(parts);
    }
}
