using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Resolves an asset's format to a verified local file, from the cache or the catalogue.
    /// </summary>
    public interface ICloudDownloadService
    {
        Task<DownloadedAsset> GetLocalFileAsync(Asset asset, AssetFormat format,
            IProgress<double>? progress = null, CancellationToken ct = default);
    }
}
