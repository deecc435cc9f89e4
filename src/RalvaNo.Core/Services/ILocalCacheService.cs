using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The device-local cache: the last category tree, downloaded files keyed by format id and
    /// version, and the library's sync point.
    /// </summary>
    public interface ILocalCacheService
    {
        Task<IReadOnlyList<AssetCategory>?> GetCachedCategoryTreeAsync(CancellationToken ct = default);
        Task SaveCategoryTreeAsync(IReadOnlyList<AssetCategory> tree, CancellationToken ct = default);
        /// <summary>
        /// Null when no stored file matches the format, version and expected checksum.
        /// </summary>
        Task<string?> TryGetCachedFileAsync(string formatId, string version, string? expectedChecksum,
            CancellationToken ct = default);
        Task<string> StoreFileAsync(string formatId, string version, string fileExtension, byte[] bytes,
            string checksum, CancellationToken ct = default);
        Task<DateTimeOffset?> GetLastSyncAsync(CancellationToken ct = default);
        Task SetLastSyncAsync(DateTimeOffset serverTime, CancellationToken ct = default);
    }
}
