/*
 * Tests the local stores and the licence helpers. JsonFavoritesService and JsonRecentAssetsService
 * keep ordered id lists in files named by CachePaths. The tests also check how those files behave
 * when they are corrupt or locked. LicenseMessages maps server codes to a status and the actions
 * to offer. DpapiLicenseStore keeps the licence key encrypted on disk, and DeviceIdentity yields a
 * fingerprint. Each test gets a fresh CachePaths root, so no file carries over between tests.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RalvaNo.Cache;
using RalvaNo.Core.Services;
using RalvaNo.Security;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class LocalStoreTests
    {
        private readonly CachePaths _paths = new CachePaths(Temp.Folder());

        [Fact]
        public async Task Favourites_are_newest_first_without_duplicates()
        {
            var favorites = new JsonFavoritesService(_paths);

            // Adding a again keeps a single a in the list. Removing b then leaves c ahead of a,
            // whether or not the repeat moved a forward.
            await favorites.AddAsync("a");
            await favorites.AddAsync("b");
            await favorites.AddAsync("a");
            await favorites.AddAsync("c");
            await favorites.RemoveAsync("b");

            Assert.Equal(new[] { "c", "a" }, await favorites.GetIdsAsync());
            // A fresh instance reads the same file, which proves the list was written to disk and
            // not only held in memory.
            Assert.True(await new JsonFavoritesService(_paths).IsFavoriteAsync("a"));
        }

        [Fact]
        public async Task Recent_moves_a_repeat_to_the_front_and_keeps_sixty()
        {
            var recent = new JsonRecentAssetsService(_paths);

            // Records a0 through a60, one past the cap of 60, so the oldest id a0 drops out.
            // Recording a30 again then puts it in front of a60 and a59.
            for (int i = 0; i < 61; i++) await recent.RecordAsync("a" + i);
            await recent.RecordAsync("a30");

            var all = await recent.GetIdsAsync(100);
            Assert.Equal(60, all.Count);
            Assert.Equal(new[] { "a30", "a60", "a59" }, all.Take(3));
            Assert.DoesNotContain("a0", all);
            Assert.Single(all, "a30");
            // Without an argument, GetIdsAsync returns only 30 ids.
            Assert.Equal(30, (await recent.GetIdsAsync()).Count);
        }

        [Fact]
        public async Task A_corrupt_file_reads_as_empty()
        {
            // Malformed JSON and the literal null must both read as an empty list rather than
            // throw.
            File.WriteAllText(_paths.FavoritesFile, "{not json");
            File.WriteAllText(_paths.RecentFile, "null");

            Assert.Empty(await new JsonFavoritesService(_paths).GetIdsAsync());
            Assert.Empty(await new JsonRecentAssetsService(_paths).GetIdsAsync());
        }

        [Fact]
        public async Task A_file_that_cant_be_read_is_not_overwritten()
        {
            var favorites = new JsonFavoritesService(_paths);
            var recent = new JsonRecentAssetsService(_paths);
            await favorites.AddAsync("a");
            await recent.RecordAsync("a");

            // Held open by another reader that lets others write to the files but not read them.
            using (new FileStream(_paths.FavoritesFile, FileMode.Open, FileAccess.Read, FileShare.Write))
            using (new FileStream(_paths.RecentFile, FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                // Each write needs to read the current file first. That read fails under the lock,
                // so the IOException surfaces and nothing is written.
                await Assert.ThrowsAnyAsync<IOException>(() => favorites.AddAsync("b"));
                await Assert.ThrowsAnyAsync<IOException>(() => recent.RecordAsync("b"));
            }

            // Once the streams close, both files still hold only a, so the failed writes left the
            // old contents in place.
            Assert.Equal(new[] { "a" }, await favorites.GetIdsAsync());
            Assert.Equal(new[] { "a" }, await recent.GetIdsAsync());
        }

        [Theory]
        [InlineData("missing_license", LicenseStatus.Unknown, false, false, true)]
        [InlineData("license_wrong_product", LicenseStatus.Invalid, false, false, true)]
        [InlineData("license_expired", LicenseStatus.Expired, false, true, false)]
        [InlineData("subscription_inactive", LicenseStatus.PastDue, false, true, false)]
        [InlineData("company_suspended", LicenseStatus.Blocked, false, false, false)]
        [InlineData("device_limit_reached", LicenseStatus.SeatLimit, true, true, false)]
        [InlineData("feature_not_entitled", LicenseStatus.NotEntitled, false, true, false)]
        [InlineData("version_below_min", LicenseStatus.Invalid, false, false, false)]
        [InlineData("licensing_unreachable", LicenseStatus.Offline, false, false, false)]
        public void Each_licence_code_gives_its_status_and_way_out(string code, LicenseStatus status,
            bool releaseDevice, bool billing, bool signIn)
        {
            var advice = LicenseMessages.Describe(code);

            Assert.Equal(status, advice.Status);
            Assert.Equal(releaseDevice, advice.OfferReleaseDevice);
            Assert.Equal(billing, advice.OfferManageBilling);
            Assert.Equal(signIn, advice.OfferSignIn);
        }

        [Fact]
        public void An_unknown_code_shows_the_servers_own_message()
        {
            // An unknown code uses the server's message, trimmed.
            Assert.Equal("Seat moved.", LicenseMessages.Describe("seat_moved", "  Seat moved. ").WhatToDo);
            // The match is case-sensitive, so License_Expired is not recognised and maps to
            // Invalid.
            Assert.Equal(LicenseStatus.Invalid, LicenseMessages.StatusFor("License_Expired"));
        }

        [Fact]
        public void The_licence_store_round_trips_an_encrypted_key()
        {
            // The sub folder does not exist yet, so Save must create it.
            string file = Path.Combine(Temp.Folder(), "sub", "license.bin");
            var store = new DpapiLicenseStore(file);

            store.Save("CAD-ABCD-EFGH");

            // The plain key must not appear in the file, yet a new store on the same path reads it
            // back.
            Assert.DoesNotContain("CAD-ABCD", File.ReadAllText(file));
            Assert.Equal("CAD-ABCD-EFGH", new DpapiLicenseStore(file).Load());
            store.Clear();
            Assert.Null(store.Load());
        }

        [Fact]
        public void The_device_fingerprint_is_stable_and_64_hex_digits()
        {
            string fingerprint = DeviceIdentity.GetFingerprint();

            Assert.Matches(new Regex("^[0-9a-f]{64}$"), fingerprint);
            // A second call must return the same value, so the fingerprint does not vary between
            // calls.
            Assert.Equal(fingerprint, DeviceIdentity.GetFingerprint());
        }
    }
}
