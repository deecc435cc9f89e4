/*
 * Checks what CatalogApiClient puts on the wire and how it reads replies: the headers each call
 * carries, how failures become RalvaNoApiException, and which query parameters and field
 * conversions an asset search produces. Each test serves canned JSON from a local CatalogServer
 * and reads back the recorded requests.
 */
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class CatalogApiClientTests
    {
        /// <summary>
        /// Every client uses "anon" as the anon key, so the header assertions can match it exactly.
        /// </summary>
        private static CatalogApiClient Client(CatalogServer server) =>
            new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = server.BaseUrl, AnonKey = "anon" });

        [Fact]
        public async Task Every_call_carries_the_anon_key_and_the_session_and_the_key_only_when_set()
        {
            using var server = new CatalogServer();
            // The reply nests a child under its parent, which the client must keep as the Children
            // list.
            server.Json("GET /catalog-categories",
                "{\"categories\":[{\"id\":\"c1\",\"name\":\"Doors\",\"children\":[{\"id\":\"c2\",\"parent_id\":\"c1\",\"name\":\"Single\"}]}]}");
            var client = Client(server);

            var tree = await client.GetCategoryTreeAsync(new RalvaNoSession
            {
                LicenseKey = "CAD-KEY", DeviceFingerprint = "fp", AppVersion = "2.5.1",
            });
            // A whitespace-only key counts as unset, so this second request is sent without
            // licence or device headers.
            await client.GetCategoryTreeAsync(new RalvaNoSession { LicenseKey = "  " });

            Assert.Equal("Single", Assert.Single(Assert.Single(tree).Children).Name);
            var signedIn = server.Requests[0];
            // The tree is requested with view=tree.
            Assert.Equal("view=tree", signedIn.Query);
            Assert.Equal("anon", signedIn.Header("apikey"));
            // The anon key is sent twice: as the apikey header and as the bearer token.
            Assert.Equal("Bearer anon", signedIn.Header("Authorization"));
            Assert.Equal("CAD-KEY", signedIn.Header("x-license-key"));
            Assert.Equal("fp", signedIn.Header("x-device-fingerprint"));
            Assert.Equal("2.5.1", signedIn.Header("x-app-version"));
            var anonymous = server.Requests[1];
            Assert.Null(anonymous.Header("x-license-key"));
            Assert.Null(anonymous.Header("x-device-fingerprint"));
        }

        [Theory]
        [InlineData(403, "{\"error\":\"license_expired\",\"message\":\"Expired.\",\"request_id\":\"r-1\"}", "license_expired", "Expired.", "r-1")]
        [InlineData(502, "<html>Bad gateway</html>", "http_502", "Request failed with HTTP 502.", null)]
        [InlineData(200, "null", "empty_response", "The server returned an empty response.", null)]
        [InlineData(200, "{\"categories\":", "bad_response", null, null)]
        public async Task A_failed_call_throws_RalvaNoApiException(int status, string body, string code, string? message, string? requestId)
        {
            using var server = new CatalogServer();
            server.Json("GET /catalog-categories", body, status);

            var ex = await Assert.ThrowsAsync<RalvaNoApiException>(
                () => Client(server).GetCategoryTreeAsync(new RalvaNoSession()));

            Assert.Equal(status, ex.StatusCode);
            Assert.Equal(code, ex.Code);
            // A null expected message means that case does not check the text.
            if (message != null) Assert.Equal(message, ex.Message);
            Assert.Equal(requestId, ex.RequestId);
        }

        [Fact]
        public async Task The_asset_query_leaves_blank_filters_out()
        {
            using var server = new CatalogServer();
            server.Json("GET /catalog-assets",
                "{\"paging\":{\"limit\":60,\"offset\":0,\"count\":1},\"assets\":[{\"id\":\"a1\",\"name\":\"Door\",\"access_tier\":\"pro\"," +
                "\"default_format\":{\"id\":\"f1\",\"file_extension\":\"dwg\",\"insertion_metadata\":{\"scale\":12,\"angle\":12.5}}}]}");

            var result = await Client(server).ListAssetsAsync(new RalvaNoSession(),
                new AssetQuery { CategoryId = "c 1", Query = "  ", Catalog = "" });

            // Blank query and catalog filters are omitted, the fixed platform, format, limit and
            // offset are always sent, and the category id is URL-encoded, so "c 1" becomes c%201.
            Assert.Equal("platform=AUTOCAD&format=DWG_BLOCK&limit=60&offset=0&categoryId=c%201", server.Requests[0].Query);
            var asset = Assert.Single(result.Assets);
            Assert.Equal("pro", asset.AccessTier);
            // The format type is filled in as DWG_BLOCK even though the reply does not carry one.
            Assert.Equal("DWG_BLOCK", asset.DefaultFormat!.FormatType);
            // Whole JSON numbers in the metadata come back as long and fractional ones as double;
            // the count comes from paging.
            Assert.Equal(12L, asset.DefaultFormat.InsertionMetadata!["scale"]);
            Assert.Equal(12.5d, asset.DefaultFormat.InsertionMetadata["angle"]);
            Assert.Equal(1, result.Count);
        }
    }
}
