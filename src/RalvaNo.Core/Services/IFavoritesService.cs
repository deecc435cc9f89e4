using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The user's favourite assets on this device, newest first.
    /// </summary>
    public interface IFavoritesService
    {
        Task<IReadOnlyList<string>> GetIdsAsync(CancellationToken ct = default);
        Task<bool> IsFavoriteAsync(string assetId, CancellationToken ct = default);
        Task AddAsync(string assetId, CancellationToken ct = default);
        Task RemoveAsync(string assetId, CancellationToken ct = default);
    }
}
