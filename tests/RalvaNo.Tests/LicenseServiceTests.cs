/*
 * Exercises LicenseService sign-in, refresh and sign-out against a CatalogServer on a local port.
 * Each test builds the service over a CatalogApiClient, a shared RalvaNoSession and a
 * DpapiLicenseStore. After each call the test checks the returned result, the session and what the
 * store file holds. xUnit creates a new class instance for every test, so each test starts with an
 * empty session and its own store file in a fresh temporary folder.
 */
using System.IO;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Core.Services;
using RalvaNo.Security;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class LicenseServiceTests
    {
        /// <summary>
        /// An empty category list that the sign-in tests register as the answer to GET
        /// /catalog-categories, the route whose reply decides whether a key is accepted.
        /// </summary>
        private const string Tree = "{\"categories\":[]}";
        private readonly RalvaNoSession _session = new RalvaNoSession();
        private readonly DpapiLicenseStore _store = new DpapiLicenseStore(Path.Combine(Temp.Folder(), "license.bin"));

        /// <summary>
        /// The base URL is a parameter so a test can aim the client at a running CatalogServer or
        /// at a port where nothing listens.
        /// </summary>
        private LicenseService Service(string baseUrl) =>
            new LicenseService(new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = baseUrl }), _session, _store);

        [Fact]
        public async Task A_key_the_catalogue_accepts_signs_in_and_is_stored()
        {
            using var server = new CatalogServer { LicenseKey = "CAD-GOOD" };
            server.Json("GET /catalog-categories", Tree);

            // The key is padded with spaces, and the later assertion that the store holds
            // "CAD-GOOD" shows it is trimmed before it is checked and saved.
            var result = await Service(server.BaseUrl).LoginAsync(" CAD-GOOD ");

            Assert.True(result.Success);
            Assert.Equal(LicenseStatus.Active, result.State.Status);
            Assert.Equal("CAD-GOOD", _store.Load());
        }

        [Fact]
        public async Task A_refused_key_leaves_it_unlicensed_with_the_licence_sentence_and_stores_nothing()
        {
            using var server = new CatalogServer { LicenseKey = "CAD-GOOD" };
            server.Json("GET /catalog-categories", Tree);
            var license = Service(server.BaseUrl);

            // The server only knows CAD-GOOD, so this key is refused and the test expects code
            // license_not_found, status Invalid and nothing saved.
            var result = await license.LoginAsync("CAD-BAD");

            Assert.False(result.Success);
            Assert.Equal("license_not_found", result.ErrorCode);
            Assert.Equal(TestLibrary.Sentence("license_not_found"), result.Message);
            Assert.Equal(LicenseStatus.Invalid, license.Current.Status);
            Assert.False(_session.HasLicense);
            Assert.Null(_store.Load());
        }

        [Fact]
        public async Task An_empty_key_or_no_server_fails_without_signing_in()
        {
            using var server = new CatalogServer();

            // The server has no routes, and the empty Requests list proves a blank key fails as
            // missing_license before any request is sent.
            var empty = await Service(server.BaseUrl).LoginAsync(" ");
            var offline = await Service("http://127.0.0.1:" + CatalogServer.FreePort()).LoginAsync("CAD-GOOD");

            Assert.Equal("missing_license", empty.ErrorCode);
            Assert.Empty(server.Requests);
            Assert.Equal("unreachable", offline.ErrorCode);
            Assert.False(offline.State.IsLicensed);
            Assert.Null(_store.Load());
        }

        [Fact]
        public async Task Refresh_keeps_the_key_after_a_licence_code_and_stays_licensed_offline()
        {
            _store.Save("CAD-GOOD");
            // Not declared with using, because it is disposed by hand between the two refreshes to
            // take the server away.
            var server = new CatalogServer { LicenseKey = "CAD-GOOD" };
            // The 403 reply carries its own message, but the test expects the library sentence for
            // license_expired instead.
            server.Json("GET /catalog-categories", "{\"error\":\"license_expired\",\"message\":\"Expired.\"}", 403);
            var license = Service(server.BaseUrl);

            var expired = await license.RefreshAsync();
            server.Dispose();
            // With the server gone the refresh stays licensed with status Offline, and the stored
            // key survives both refreshes.
            var offline = await license.RefreshAsync();

            Assert.False(expired.IsLicensed);
            Assert.Equal(LicenseStatus.Expired, expired.Status);
            Assert.Equal(TestLibrary.Sentence("license_expired"), expired.Message);
            Assert.True(offline.IsLicensed);
            Assert.Equal(LicenseStatus.Offline, offline.Status);
            Assert.Equal("CAD-GOOD", _session.LicenseKey);
            Assert.Equal("CAD-GOOD", _store.Load());
        }

        [Fact]
        public async Task Logout_clears_the_store_and_the_session()
        {
            _store.Save("CAD-GOOD");
            // No server listens on this port, so sign-out must clear the local state without
            // reaching the catalogue.
            var license = Service("http://127.0.0.1:" + CatalogServer.FreePort());

            await license.LogoutAsync();

            Assert.Null(_store.Load());
            Assert.False(_session.HasLicense);
            Assert.False(license.Current.IsLicensed);
            // With the key cleared, a later refresh has nothing to check and reports Unknown.
            Assert.Equal(LicenseStatus.Unknown, (await license.RefreshAsync()).Status);
        }
    }
}
