/*
 * Declares the fetch of the asset category tree, which a caller can force to bypass a cached copy.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public interface ICategoryService
    {
        Task<IReadOnlyList<AssetCategory>> GetTreeAsync(bool forceRefresh = false, CancellationToken ct = default);
    }
}
