using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The real download path.
    ///
    /// Flow: local cache first (an unchanged id/version/checksum never re-downloads);
    /// otherwise mint a signed token, stream the file with live progress, verify the
    /// SHA-256 against the one the token/catalog carries, and store it through the cache
    /// keyed by id and version.
    ///
    /// The signed URL is fetched with the HttpClient this service was given (or its own).
    /// </summary>
    public sealed class CloudDownloadService : ICloudDownloadService
    {
        /// <summary>
        /// Only this service mints download tokens; it never fetches through the catalog client's
        /// own transport.
        /// </summary>
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly ILocalCacheService _cache;
        private readonly HttpClient _http;

        public CloudDownloadService(ICatalogApiClient api, RalvaNoSession session,
            ILocalCacheService cache, HttpClient? http = null)
        {
            _api = api;
            _session = session;
            _cache = cache;
            // A client built here is never disposed by this class, so one instance is kept for the
            // service's whole life.
            _http = http ?? new HttpClient();
        }

        public async Task<DownloadedAsset> GetLocalFileAsync(Asset asset, AssetFormat format,
            IProgress<double>? progress = null, CancellationToken ct = default)
        {
            // 1) Cache hit — the whole point of the id/version/checksum triple.
            var cached = await _cache
                .TryGetCachedFileAsync(format.Id, format.Version, format.Checksum, ct)
                .ConfigureAwait(false);
            // A hit skips token minting entirely, so a cached file works without the server being
            // reachable.
            if (cached != null)
            {
                // Callers always see progress reach 1.0, whether the file came from cache or the
                // network.
                progress?.Report(1.0);
                return new DownloadedAsset
                {
                    LocalPath = cached,
                    FormatId = format.Id,
                    Version = format.Version,
                    Checksum = format.Checksum,
                    ChecksumVerified = format.Checksum != null,
                    FromCache = true,
                };
            }

            // Reset to zero before any network work so a reused progress bar does not show a stale
            // value.
            progress?.Report(0.0);

            // 2) Mint the signed URL.
            var token = await _api.CreateDownloadTokenAsync(_session, asset.Id, format.Id, ct)
                .ConfigureAwait(false);

            // 3) Stream with progress; progress is reported for every download and
            //    reaches 100% when the file lands.
            byte[] bytes;
            // ResponseHeadersRead lets the body be read in chunks, so progress can be reported
            // while it arrives.
            using (var resp = await _http.GetAsync(token.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                // The signed URL is not a catalog endpoint, so its failure is translated into the
                // same exception type the API client throws.
                if (!resp.IsSuccessStatusCode)
                    throw new RalvaNoApiException((int)resp.StatusCode, "download_failed",
                        "The signed URL download failed (HTTP " + (int)resp.StatusCode + ").");

                // Size falls back from the header to the token, then to the catalog; 0 means
                // unknown and suppresses interim progress.
                var total = resp.Content.Headers.ContentLength ?? token.FileSize ?? format.FileSize ?? 0;

                using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var mem = new MemoryStream())
                {
                    // 81,920 bytes matches Stream.CopyTo's default buffer and stays under the
                    // large-object heap threshold.
                    var buffer = new byte[81_920];
                    long read = 0;
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await mem.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        read += n;
                        // Capped at 0.99 so 100% is only shown once the whole body is read; with
                        // total 1,000 and read 1,200 it still reports 0.99.
                        if (total > 0) progress?.Report(Math.Min(0.99, (double)read / total));
                    }
                    bytes = mem.ToArray();
                }
            }
            // Reported before verification, so a checksum failure can follow a completed bar.
            progress?.Report(1.0);

            // 4) Verify. A mismatch is never written into the cache.
            var verified = false;
            // The token's checksum wins over the catalog's, since it describes the exact file the
            // URL serves.
            var expected = token.Checksum ?? format.Checksum;
            // With no expected checksum the file is stored unverified rather than rejected.
            if (!string.IsNullOrEmpty(expected))
            {
                // Hex comparison ignores case because Sha256Hex emits lowercase and the server's
                // casing is not fixed here.
                if (!string.Equals(Sha256Hex(bytes), expected, StringComparison.OrdinalIgnoreCase))
                    throw new RalvaNoApiException(0, "checksum_mismatch",
                        "Downloaded file failed checksum verification — it may be corrupt.");
                verified = true;
            }

            // Default to "dwg" when neither the token nor the format names an extension.
            var ext = token.FileExtension ?? format.FileExtension ?? "dwg";
            // The stored checksum is the one verified against, so the next cache lookup can match
            // it.
            var path = await _cache.StoreFileAsync(format.Id, format.Version, ext, bytes, expected, ct)
                .ConfigureAwait(false);

            return new DownloadedAsset
            {
                LocalPath = path,
                FormatId = format.Id,
                Version = format.Version,
                Checksum = expected,
                ChecksumVerified = verified,
                FromCache = false,
            };
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                // Lowercase two-digit hex per byte gives a 64-character string for SHA-256's 32
                // bytes.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
