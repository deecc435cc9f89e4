using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The "new items ready" check. Asks the catalog how many active rows are newer than the
    /// locally remembered sync point, and surfaces the count for the desktop notification.
    ///
    /// Counting here and listing separately is deliberate: the notification only ever needs
    /// the number.
    ///
    /// Until a sync point exists the answer is always zero — opening the wizard for the first
    /// time must not announce the entire library as "new". The first successful check only
    /// records the server clock as the baseline.
    /// </summary>
    public sealed class LibraryUpdateService : ILibraryUpdateService
    {
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly ILocalCacheService _cache;

        /// <summary>
        /// Null until the first check finishes; a failed check leaves the previous value.
        /// </summary>
        public LibraryUpdates? Last { get; private set; }

        public LibraryUpdateService(ICatalogApiClient api, RalvaNoSession session, ILocalCacheService cache)
        {
            _api = api;
            _session = session;
            _cache = cache;
        }

        public async Task<LibraryUpdates> CheckAsync(CancellationToken ct = default)
        {
            var since = await _cache.GetLastSyncAsync(ct).ConfigureAwait(false);
            if (since == null)
            {
                // Seeding asks with no sync point only to learn the server clock; its count is
                // discarded.
                var seed = await _api.CheckUpdatesAsync(_session, null, ct).ConfigureAwait(false);
                // Without a server time nothing is recorded, so the next check seeds again and
                // still reports zero.
                if (seed.ServerTime != null)
                    await _cache.SetLastSyncAsync(seed.ServerTime.Value, ct).ConfigureAwait(false);
                Last = new LibraryUpdates { Count = 0, ServerTime = seed.ServerTime };
                return Last;
            }

            // Does not move the sync point; only MarkSyncedAsync does, so the same items stay
            // counted until the caller acts on them.
            var result = await _api.CheckUpdatesAsync(_session, since, ct).ConfigureAwait(false);
            Last = result;
            return result;
        }

        public Task MarkSyncedAsync(DateTimeOffset serverTime, CancellationToken ct = default)
            => _cache.SetLastSyncAsync(serverTime, ct);
    }
}
