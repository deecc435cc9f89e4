/*
 * Checks CategoryService's fallback: a live tree is written to a file cache, a later fetch that
 * cannot reach a server reads that cache, and with no cache the connection error surfaces.
 */
using System.Net.Http;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Cache;
using RalvaNo.Core.Services;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class CategoryServiceTests
    {
        /// <summary>
        /// Both services in a test share this one cache folder, so the second reads what the first
        /// wrote.
        /// </summary>
        private readonly FileSystemCacheService _cache = new FileSystemCacheService(new CachePaths(Temp.Folder()));

        private CategoryService Service(string baseUrl) => new CategoryService(
            new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = baseUrl }), new RalvaNoSession(), _cache);

        [Fact]
        public async Task The_live_tree_is_cached_and_comes_back_with_the_server_down()
        {
            // The server is disposed after the first fetch, so the second fetch can only succeed
            // from the cache.
            using (var server = new CatalogServer())
            {
                server.Json("GET /catalog-categories",
                    "{\"categories\":[{\"id\":\"c1\",\"name\":\"Doors\",\"children\":[{\"id\":\"c2\",\"name\":\"Single\"}]}]}");
                await Service(server.BaseUrl).GetTreeAsync();
            }

            // This test expects no server to be listening on the port FreePort returns.
            var cached = await Service("http://127.0.0.1:" + CatalogServer.FreePort()).GetTreeAsync();

            var doors = Assert.Single(cached);
            Assert.Equal("c1", doors.Id);
            Assert.Equal("Single", Assert.Single(doors.Children).Name);
        }

        [Fact]
        public async Task With_no_server_and_no_cache_the_error_comes_through()
        {
            // A fresh cache holds nothing, so the raw HttpRequestException comes through
            // unwrapped.
            await Assert.ThrowsAsync<HttpRequestException>(
                () => Service("http://127.0.0.1:" + CatalogServer.FreePort()).GetTreeAsync());
        }
    }
}
