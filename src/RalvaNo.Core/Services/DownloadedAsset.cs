using System;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Result of resolving an asset to a usable local file.
    /// </summary>
    public sealed class DownloadedAsset
    {
        public string LocalPath { get; set; } = "";
        public string FormatId { get; set; } = "";
        /// <summary>
        /// Defaults to "1" when no version is set; the download service always fills it from the
        /// format.
        /// </summary>
        public string Version { get; set; } = "1";
        /// <summary>
        /// Null when the file was stored without any checksum to verify against.
        /// </summary>
        public string? Checksum { get; set; }
        public bool ChecksumVerified { get; set; }
        /// <summary>
        /// True means no network call was made for this result.
        /// </summary>
        public bool FromCache { get; set; }
    }
}
