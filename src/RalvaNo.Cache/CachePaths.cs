using System;
using System.IO;

namespace RalvaNo.Cache;

/// <summary>
/// Resolves the on-disk locations used by the local file cache. Defaults to
/// a "RalvaNo/cache" folder under the user's local application data folder.
/// </summary>
public sealed class CachePaths
{
    /// <summary>
    /// All paths below derive from Root, so tests and alternate profiles can redirect the whole
    /// cache by passing a root.
    /// </summary>
    public string Root { get; }
    public string FilesDir { get; }
    public string CategoriesFile { get; }
    public string FavoritesFile { get; }
    public string RecentFile { get; }
    public string SyncStateFile { get; }

    public CachePaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvaNo", "cache");

        FilesDir = Path.Combine(Root, "files");
        CategoriesFile = Path.Combine(Root, "categories.json");
        FavoritesFile = Path.Combine(Root, "favorites.json");
        RecentFile = Path.Combine(Root, "recent.json");
        SyncStateFile = Path.Combine(Root, "sync.json");
        // Only files/ is created here; the JSON files live directly in Root, which this call also
        // creates as its parent.
        Directory.CreateDirectory(FilesDir);
    }
}
