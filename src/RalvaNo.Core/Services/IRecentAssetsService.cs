using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The assets most recently inserted on this device, most recent first.
    /// </summary>
    public interface IRecentAssetsService
    {
        Task<IReadOnlyList<string>> GetIdsAsync(int max = 30, CancellationToken ct = default);
        Task RecordAsync(string assetId, CancellationToken ct = default);
    }
}
