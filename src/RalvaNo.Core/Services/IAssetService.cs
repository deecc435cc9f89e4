using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public interface IAssetService
    {
        Task<AssetListResult> SearchAsync(AssetQuery query, CancellationToken ct = default);
        /// <summary>
        /// The full asset, with all its formats.
        /// </summary>
        Task<Asset> GetAsync(string assetId, CancellationToken ct = default);
    }
}
