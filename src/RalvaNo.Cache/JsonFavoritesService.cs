/*
 * Stores two device-local lists of asset id strings, favorites and recent items, each as a JSON
 * array in its own file under the cache root. Every operation takes a per-instance lock, reads the
 * whole file, changes the list in memory and rewrites it in full, so each call sees the previous
 * call's result. Both lists keep the newest entry first. A missing, null or unparsable file is
 * read as an empty list, while other I/O errors propagate to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Core.Services;

namespace RalvaNo.Cache;

/// <summary>
/// Device-local favorites. Small enough for a flat JSON id array; writes go
/// through a lock + full rewrite.
/// </summary>
public sealed class JsonFavoritesService : IFavoritesService
{
    private readonly string _file;
    private readonly object _gate = new();

    public JsonFavoritesService(CachePaths? paths = null) =>
        _file = (paths ?? new CachePaths()).FavoritesFile;

    public Task<IReadOnlyList<string>> GetIdsAsync(CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<string>>(Read());
    }

    public Task<bool> IsFavoriteAsync(string assetId, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(Read().Contains(assetId));
    }

    public Task AddAsync(string assetId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var list = Read();
            if (!list.Contains(assetId))
            {
                list.Insert(0, assetId); // newest first
                // The file is rewritten only when the id was not already present, so adding a
                // duplicate leaves both the order and the file unchanged.
                Write(list);
            }
        }
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string assetId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var list = Read();
            // Remove returns false for an unknown id, so the file is left untouched in that case.
            if (list.Remove(assetId)) Write(list);
        }
        return Task.CompletedTask;
    }

    private List<string> Read()
    {
        try
        {
            if (!File.Exists(_file)) return new List<string>();
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file)) ?? new List<string>();
        }
        catch (JsonException) { return new List<string>(); } // corrupt file degrades to empty; an unreadable one throws
    }

    private void Write(List<string> list) => File.WriteAllText(_file, JsonSerializer.Serialize(list));
}

/// <summary>
/// Device-local recently-used assets.
/// Most-recent first, capped so the file can't grow unbounded.
/// </summary>
public sealed class JsonRecentAssetsService : IRecentAssetsService
{
    /// <summary>
    /// Upper bound on stored entries, separate from the default of 30 that GetIdsAsync returns.
    /// </summary>
    private const int Cap = 60;
    private readonly string _file;
    private readonly object _gate = new();

    public JsonRecentAssetsService(CachePaths? paths = null) =>
        _file = (paths ?? new CachePaths()).RecentFile;

    public Task<IReadOnlyList<string>> GetIdsAsync(int max = 30, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var list = Read();
            // A max larger than the list returns every entry, and a max of zero or less returns an
            // empty list.
            if (list.Count > max) list = list.Take(max).ToList();
            return Task.FromResult<IReadOnlyList<string>>(list);
        }
    }

    public Task RecordAsync(string assetId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var list = Read();
            // Re-recording an id moves it to the front without a second copy, so the count does
            // not grow.
            list.Remove(assetId);      // move to front rather than duplicating
            list.Insert(0, assetId);
            // Example: with 60 stored ids, recording a new one makes 61, and the oldest entry at
            // the end is dropped.
            if (list.Count > Cap) list = list.Take(Cap).ToList();
            Write(list);
        }
        return Task.CompletedTask;
    }

    private List<string> Read()
    {
        try
        {
            if (!File.Exists(_file)) return new List<string>();
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file)) ?? new List<string>();
        }
        catch (JsonException) { return new List<string>(); }
    }

    private void Write(List<string> list) => File.WriteAllText(_file, JsonSerializer.Serialize(list));
}
