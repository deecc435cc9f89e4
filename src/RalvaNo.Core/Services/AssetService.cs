/*
 * Forwards asset searches and single-asset lookups to the catalog API client, passing the session
 * given at construction along with the caller's arguments. It adds no caching or error handling,
 * so results and failures come straight from the client.
 */
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public sealed class AssetService : IAssetService
    {
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;

        public AssetService(ICatalogApiClient api, RalvaNoSession session)
        {
            _api = api;
            _session = session;
        }

        public Task<AssetListResult> SearchAsync(AssetQuery query, CancellationToken ct = default(CancellationToken))
        {
            return _api.ListAssetsAsync(_session, query, ct);
        }

        public Task<Asset> GetAsync(string assetId, CancellationToken ct = default(CancellationToken))
        {
            return _api.GetAssetAsync(_session, assetId, ct);
        }
    }
}
