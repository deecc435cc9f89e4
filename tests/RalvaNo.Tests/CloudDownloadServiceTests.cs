/*
 * Checks CloudDownloadService. A token request yields a file URL and checksum, the file is fetched
 * and verified, and it is stored in a file cache that a later service reads without asking for a
 * token again. A checksum mismatch must throw and store nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Cache;
using RalvaNo.Core.Services;
using RalvaNo.Models;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class CloudDownloadServiceTests : IDisposable
    {
        private static readonly byte[] File = Encoding.ASCII.GetBytes("AC1032 door block");
        private readonly CatalogServer _server = new CatalogServer { LicenseKey = "CAD-KEY" };
        private readonly CachePaths _paths = new CachePaths(Temp.Folder());
        private readonly Asset _asset = new Asset { Id = "a1", Name = "Door" };

        private CloudDownloadService Service() => new CloudDownloadService(
            new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = _server.BaseUrl }),
            new RalvaNoSession { LicenseKey = "CAD-KEY" }, new FileSystemCacheService(_paths));

        /// <summary>
        /// The token reply points at the file route below and carries the checksum the download is
        /// verified against.
        /// </summary>
        private void ServeFile(string checksum)
        {
            _server.Json("POST /catalog-download-token",
                "{\"url\":\"" + _server.BaseUrl + "files/f1.dwg\",\"expires_in\":60,\"checksum\":\"" + checksum + "\"}");
            _server.Open("GET /files/f1.dwg", File);
        }

        [Fact]
        public async Task A_download_is_verified_and_stored_and_the_next_comes_from_the_cache()
        {
            ServeFile(CatalogServer.Sha256(File));
            var format = new AssetFormat { Id = "f1", Version = "2", Checksum = CatalogServer.Sha256(File) };
            var progress = new Recorder();

            // The second service is a new instance over the same cache paths and gets no progress
            // reporter.
            var first = await Service().GetLocalFileAsync(_asset, format, progress);
            var second = await Service().GetLocalFileAsync(_asset, format);

            Assert.True(first.ChecksumVerified);
            Assert.False(first.FromCache);
            Assert.Equal(File, System.IO.File.ReadAllBytes(first.LocalPath));
            // The last progress value reported is 1.0.
            Assert.Equal(1.0, progress.Values[progress.Values.Count - 1]);
            Assert.True(second.FromCache);
            Assert.Equal(first.LocalPath, second.LocalPath);
            // Only the first download asked for a token; its request body names the format id.
            Assert.Single(_server.To("POST /catalog-download-token"));
            Assert.Contains("\"formatId\":\"f1\"", _server.Requests[0].Text);
        }

        [Fact]
        public async Task A_checksum_mismatch_throws_and_stores_nothing()
        {
            // The served checksum differs from the file's SHA-256, so verification must fail.
            ServeFile(new string('0', 64));

            var ex = await Assert.ThrowsAsync<RalvaNoApiException>(
                () => Service().GetLocalFileAsync(_asset, new AssetFormat { Id = "f1" }));

            Assert.Equal("checksum_mismatch", ex.Code);
            // A failed verification leaves the files folder empty.
            Assert.Empty(Directory.GetFiles(_paths.FilesDir));
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Records values synchronously on the calling thread, unlike Progress&lt;T&gt;, so they
        /// are all in place when the awaited download returns.
        /// </summary>
        private sealed class Recorder : IProgress<double>
        {
            public List<double> Values { get; } = new List<double>();
            public void Report(double value) => Values.Add(value);
        }
    }
}
