/*
 * Keeps a local disk cache made of three parts: a JSON category tree, downloaded asset files in
 * the files folder named from a sanitized format id and version, and a small JSON record of the
 * last sync time. Each method does its file work synchronously and returns an already completed
 * task. Cached files are found by a name prefix and optionally confirmed with a SHA-256 checksum.
 * Most read and maintenance paths catch every exception and report a miss, null or zero, but the
 * category save and file store let write errors propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Core.Services;
using RalvaNo.Models;

namespace RalvaNo.Cache;

/// <summary>
/// File-system local cache: a category tree JSON, downloaded assets stored
/// under files/ keyed by format id and version, and a tiny sync-state file.
/// Reads degrade to a cache miss on a corrupt or missing file instead of throwing.
/// </summary>
public sealed class FileSystemCacheService : ILocalCacheService
{
    /// <summary>
    /// Shared serializer settings so every JSON file this class writes or reads uses compact
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly CachePaths _paths;

    public FileSystemCacheService(CachePaths? paths = null) => _paths = paths ?? new CachePaths();

    public Task<IReadOnlyList<AssetCategory>?> GetCachedCategoryTreeAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file and a file that fails to read or parse both return null, so callers
            // treat both as a cache miss.
            if (!File.Exists(_paths.CategoriesFile)) return Task.FromResult<IReadOnlyList<AssetCategory>?>(null);
            var json = File.ReadAllText(_paths.CategoriesFile);
            var tree = JsonSerializer.Deserialize<List<AssetCategory>>(json, Json);
            return Task.FromResult<IReadOnlyList<AssetCategory>?>(tree);
        }
        catch
        {
            return Task.FromResult<IReadOnlyList<AssetCategory>?>(null);
        }
    }

    public Task SaveCategoryTreeAsync(IReadOnlyList<AssetCategory> tree, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(tree, Json);
        File.WriteAllText(_paths.CategoriesFile, json);
        return Task.CompletedTask;
    }

    public Task<string?> TryGetCachedFileAsync(
        string formatId, string version, string? expectedChecksum, CancellationToken ct = default)
    {
        try
        {
            // The trailing dot keeps the pattern from matching a longer key that only starts with
            // this one, so "x_v1" does not pick up "x_v10.dwg".
            var prefix = FileKey(formatId, version) + ".";
            foreach (var file in Directory.GetFiles(_paths.FilesDir, prefix + "*"))
            {
                // With no expected checksum, the first file the directory listing returns is
                // accepted. Otherwise, files whose hash differs or cannot be read are skipped.
                if (expectedChecksum is not null && !ChecksumMatches(file, expectedChecksum)) continue;
                return Task.FromResult<string?>(file);
            }
        }
        catch { /* corrupt/missing cache entry -> miss */ }
        return Task.FromResult<string?>(null);
    }

    public Task<string> StoreFileAsync(
        string formatId, string version, string fileExtension, byte[] bytes,
        string checksum, CancellationToken ct = default)
    {
        // A null extension falls back to "dwg", and leading dots are trimmed so ".pdf" and "pdf"
        // both give "key.pdf". An existing file with the same name is overwritten.
        var ext = (fileExtension ?? "dwg").TrimStart('.');
        var path = Path.Combine(_paths.FilesDir, FileKey(formatId, version) + "." + ext);
        File.WriteAllBytes(path, bytes);
        return Task.FromResult(path);
    }

    public Task<DateTimeOffset?> GetLastSyncAsync(CancellationToken ct = default)
    {
        try
        {
            // Null when sync has never been recorded or the state file is unreadable.
            if (!File.Exists(_paths.SyncStateFile)) return Task.FromResult<DateTimeOffset?>(null);
            var state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_paths.SyncStateFile), Json);
            return Task.FromResult(state?.LastSyncUtc);
        }
        catch { return Task.FromResult<DateTimeOffset?>(null); }
    }

    public Task SetLastSyncAsync(DateTimeOffset serverTime, CancellationToken ct = default)
    {
        try
        {
            // Stored in UTC, so a local offset on the input does not change the instant that is
            // written.
            File.WriteAllText(_paths.SyncStateFile,
                JsonSerializer.Serialize(new SyncState { LastSyncUtc = serverTime.ToUniversalTime() }, Json));
        }
        catch { /* best-effort */ }
        return Task.CompletedTask;
    }

    public Task<long> GetCacheSizeBytesAsync(CancellationToken ct = default)
    {
        long total = 0;
        try
        {
            // Only files directly in the files folder are counted; the category and sync files are
            // not. If enumeration fails partway, the total gathered so far is returned.
            foreach (var file in Directory.GetFiles(_paths.FilesDir))
                total += new FileInfo(file).Length;
        }
        catch { /* best-effort */ }
        return Task.FromResult(total);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        try
        {
            foreach (var file in Directory.GetFiles(_paths.FilesDir)) File.Delete(file);
            // The sync-state file is left in place, so the last sync time survives a clear.
            if (File.Exists(_paths.CategoriesFile)) File.Delete(_paths.CategoriesFile);
        }
        catch { /* best-effort */ }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: format id "a.b" and version "1.2" give "a_b_v1_2".
    /// </summary>
    private static string FileKey(string formatId, string version) =>
        Sanitize(formatId) + "_v" + Sanitize(version);

    /// <summary>
    /// Letters, digits and hyphens are kept; every other character becomes an underscore, so the
    /// key is a plain file name.
    /// </summary>
    private static string Sanitize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
        return sb.ToString();
    }

    private static bool ChecksumMatches(string file, string expected)
    {
        try
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(file);
            var hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            // The hash is written as lowercase hex and compared ignoring case, so an uppercase
            // expected checksum still matches.
            return string.Equals(sb.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private sealed class SyncState
    {
        public DateTimeOffset? LastSyncUtc { get; set; }
    }
}
