/*
 * Compares a server file manifest with a local one and returns one download, delete or keep
 * decision per file name. Both lists are keyed by file name ignoring case. The union of names is
 * walked in sorted order, so each name yields exactly one plan item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoftInstaller.Shared;

public static class FileSyncPlanner
{
    public static IReadOnlyList<SyncPlanItem> Build(IEnumerable<FileManifestEntry> serverFiles, IEnumerable<FileManifestEntry> localFiles)
    {
        // When a name repeats in the input, the last entry wins, so duplicates never make
        // ToDictionary throw.
        var serverMap = serverFiles.GroupBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                                   .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var localMap = localFiles.GroupBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

        var allNames = serverMap.Keys.Union(localMap.Keys, StringComparer.OrdinalIgnoreCase)
                                     .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        var result = new List<SyncPlanItem>();
        foreach (var fileName in allNames)
        {
            serverMap.TryGetValue(fileName, out var server);
            localMap.TryGetValue(fileName, out var local);

            // A file only on the server is downloaded, and a file only on the local side is
            // deleted.
            if (server is not null && local is null)
            {
                result.Add(new SyncPlanItem(fileName, SyncAction.Download, server.LastWriteTimeUtc, null, server.SizeBytes, null));
                continue;
            }

            if (server is null && local is not null)
            {
                result.Add(new SyncPlanItem(fileName, SyncAction.Delete, null, local.LastWriteTimeUtc, null, local.SizeBytes));
                continue;
            }

            if (server is not null && local is not null)
            {
                var localTime = NormalizeUtc(local.LastWriteTimeUtc);
                var serverTime = NormalizeUtc(server.LastWriteTimeUtc);
                var action = SyncAction.Keep;
                // Only a strictly older local copy triggers a download, so local 10:00Z against
                // server 10:05Z downloads. Equal or newer local times keep the file even if the
                // sizes differ.
                if (localTime < serverTime) action = SyncAction.Download;
                result.Add(new SyncPlanItem(fileName, action, serverTime, localTime, server.SizeBytes, local.SizeBytes));
            }
        }

        return result;
    }

    /// <summary>
    /// Gives the plan's stored times a zero offset.
    /// </summary>
    public static DateTimeOffset NormalizeUtc(DateTimeOffset value) => value.ToUniversalTime();
}
