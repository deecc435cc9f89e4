/*
 * Checks LibraryUpdateService's sync point. The first check sends no since, reports zero and
 * stores the server's time. Later checks send that time as since, and MarkSyncedAsync moves it.
 */
using System;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Cache;
using RalvaNo.Core.Services;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class LibraryUpdateServiceTests
    {
        [Fact]
        public async Task The_first_check_seeds_the_sync_point_and_later_ones_count_from_it()
        {
            using var server = new CatalogServer();
            server.Json("GET /catalog-updates",
                "{\"count\":5,\"wiki_new_count\":1,\"server_time\":\"2026-12-01T10:00:00Z\",\"assets\":[{\"id\":\"a1\",\"name\":\"Door\",\"is_new\":true}]}");
            var updates = new LibraryUpdateService(new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = server.BaseUrl }),
                new RalvaNoSession(), new FileSystemCacheService(new CachePaths(Temp.Folder())));

            // The server returns count 5 every time; the first check reports 0 anyway because it
            // only seeds the sync point.
            var seed = await updates.CheckAsync();
            var next = await updates.CheckAsync();
            await updates.MarkSyncedAsync(new DateTimeOffset(2026, 12, 2, 0, 0, 0, TimeSpan.Zero));
            await updates.CheckAsync();

            Assert.Equal(0, seed.TotalCount);
            // 6 is count 5 plus wiki_new_count 1.
            Assert.Equal(6, next.TotalCount);
            Assert.True(Assert.Single(next.Assets).IsNew);
            var requests = server.To("GET /catalog-updates");
            Assert.Equal("", requests[0].Query);
            // since is the offset in round-trip form, URL-encoded, with colons as %3A and the plus
            // sign as %2B.
            Assert.Equal("since=2026-12-01T10%3A00%3A00.0000000%2B00%3A00", requests[1].Query);
            Assert.Equal("since=2026-12-02T00%3A00%3A00.0000000%2B00%3A00", requests[2].Query);
        }
    }
}
