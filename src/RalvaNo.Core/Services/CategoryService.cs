/*
 * Loads the category tree from the catalog API, keeps it in memory, and saves a copy to the local
 * cache. When the live fetch fails, it falls back to the cached tree and rethrows only when no
 * cache exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public sealed class CategoryService : ICategoryService
    {
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly ILocalCacheService _cache;
        /// <summary>
        /// Last tree obtained, live or cached; reused until a forced refresh. It is read and
        /// written without a lock.
        /// </summary>
        private IReadOnlyList<AssetCategory> _memo;

        public CategoryService(ICatalogApiClient api, RalvaNoSession session, ILocalCacheService cache)
        {
            _api = api;
            _session = session;
            _cache = cache;
        }

        public async Task<IReadOnlyList<AssetCategory>> GetTreeAsync(bool forceRefresh = false, CancellationToken ct = default(CancellationToken))
        {
            if (_memo != null && !forceRefresh) return _memo;
            try
            {
                List<AssetCategory> tree = await _api.GetCategoryTreeAsync(_session, ct).ConfigureAwait(false);
                _memo = tree;
                // A failure to save the cache keeps the live tree; the cache only serves offline.
                try { await _cache.SaveCategoryTreeAsync(tree, ct).ConfigureAwait(false); }
                catch { }
                return tree;
            }
            catch
            {
                // Any failure of the live fetch, cancellation included, falls back to the tree
                // from the last successful cache save.
                IReadOnlyList<AssetCategory> cached = await _cache.GetCachedCategoryTreeAsync(ct).ConfigureAwait(false);
                if (cached != null)
                {
                    _memo = cached;
                    return cached;
                }
                // With no cached tree, the original exception is rethrown with its stack trace.
                throw;
            }
        }
    }
}
