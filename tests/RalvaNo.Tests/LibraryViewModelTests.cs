/*
 * Drives LibraryViewModel, the palette, through the real services against the TestLibrary
 * catalogue, with a RecordingPlatform doing the CAD insert. Palette builds a service graph in this
 * instance's folder, optionally with a stored key, and keeps it in _services so tests can seed
 * favourites and recent items or read back state. SignedIn runs InitializeAsync with the test key
 * stored, which loads categories, assets and update status. Tests then act through the palette's
 * commands and check its properties, the files in the folder and the requests the server recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalvaNo.Core;
using RalvaNo.Core.Services;
using RalvaNo.Security;
using RalvaNo.Tests.Helpers;
using RalvaNo.UI.ViewModels;
using Xunit;

namespace RalvaNo.Tests
{
    public class LibraryViewModelTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own server and folder.
        /// </summary>
        private readonly CatalogServer _server = TestLibrary.Serve();
        private readonly string _folder = Temp.Folder();
        private readonly RecordingPlatform _platform = new RecordingPlatform();
        /// <summary>
        /// Set by Palette, so it is only usable after Palette or SignedIn has run.
        /// </summary>
        private RalvaNoServices _services = null!;

        public void Dispose() => _server.Dispose();

        private LibraryViewModel Palette(string? storedKey = TestLibrary.Key)
        {
            // Each call rebuilds every service, replacing _services.
            _services = TestLibrary.Services(_server, _folder, _platform, storedKey);
            return new LibraryViewModel(_services);
        }

        private async Task<LibraryViewModel> SignedIn()
        {
            var palette = Palette();
            await palette.InitializeAsync();
            return palette;
        }

        [Fact]
        public async Task A_licensed_first_open_loads_the_tree_the_assets_and_the_update_checks()
        {
            var palette = await SignedIn();

            Assert.True(palette.IsLicensed);
            // Three fixed nodes come before the catalogue's categories, so Doors is at index 3.
            Assert.Equal(new[] { "All assets", "Favorites", "Recent", "Doors" }, palette.Categories.Select(c => c.Name));
            Assert.Equal("Single", Assert.Single(palette.Categories[3].Children).Name);
            Assert.Equal(new[] { "a1", "a2" }, palette.Assets.Select(a => a.Id));
            // 0 because the first update check only seeds the sync point.
            Assert.Equal(0, palette.LibraryUpdates!.TotalCount);
            // Available because the served manifest offers 99.0.0 and the services report 2.5.1.
            Assert.Equal(AppUpdatePhase.Available, palette.AppUpdateStatus!.Phase);
            Assert.Equal("", palette.StatusMessage);
        }

        [Fact]
        public async Task An_unlicensed_first_open_asks_to_sign_in_without_calling_the_catalogue()
        {
            var palette = Palette(storedKey: null);

            await palette.InitializeAsync();

            Assert.False(palette.IsLicensed);
            Assert.Equal(TestLibrary.Sentence("missing_license"), palette.StatusMessage);
            Assert.Empty(palette.Categories);
            // No request at all, not even one refused with 401.
            Assert.Empty(_server.Requests);
        }

        [Fact]
        public async Task A_reopen_clears_the_library_when_the_licence_has_lapsed()
        {
            var palette = await SignedIn();
            // From here every category request gets 403 with license_expired.
            _server.Json("GET /catalog-categories", "{\"error\":\"license_expired\",\"message\":\"Expired.\"}", 403);

            // Revalidation hits the refused route and must clear everything loaded before.
            await palette.RevalidateAsync();

            Assert.False(palette.IsLicensed);
            Assert.Empty(palette.Categories);
            Assert.Empty(palette.Assets);
            Assert.Equal(TestLibrary.Sentence("license_expired"), palette.StatusMessage);
        }

        [Fact]
        public async Task Sign_in_shows_a_refused_key_and_loads_the_library_for_an_accepted_one()
        {
            var palette = Palette(storedKey: null);

            palette.LicenseKey = "CAD-WRONG";
            // CAD-WRONG fails the server's key check with 401 and license_not_found.
            await palette.LoginCommand.ExecuteAsync();
            string refused = palette.StatusMessage;
            // Read straight from the licence file to show the refused key was never saved.
            bool storedRefused = new DpapiLicenseStore(Path.Combine(_folder, "license.bin")).Load() != null;
            palette.LicenseKey = TestLibrary.Key;
            await palette.LoginCommand.ExecuteAsync();

            Assert.Equal(TestLibrary.Sentence("license_not_found"), refused);
            Assert.False(storedRefused);
            Assert.True(palette.IsLicensed);
            Assert.Equal(4, palette.Categories.Count);
            // The key box is cleared after a successful sign-in.
            Assert.Equal("", palette.LicenseKey);
            Assert.Equal(TestLibrary.Key, new DpapiLicenseStore(Path.Combine(_folder, "license.bin")).Load());
        }

        [Fact]
        public async Task Each_kind_of_node_lists_its_assets()
        {
            var palette = await SignedIn();
            await _services.Favorites.AddAsync("a2");
            await _services.Recent.RecordAsync("a1");

            // Children[0] is Single, id c2, so its assets request carries categoryId=c2.
            await palette.SelectCategoryAsync(palette.Categories[3].Children[0]);
            string category = _server.To("GET /catalog-assets").Last().Query;
            // Categories[1] is Favorites and [2] is Recent, listed from the local lists seeded
            // above.
            await palette.SelectCategoryAsync(palette.Categories[1]);
            var favorites = palette.Assets.ToList();
            await palette.SelectCategoryAsync(palette.Categories[2]);
            var recent = palette.Assets.ToList();
            // All assets sends no categoryId.
            await palette.SelectCategoryAsync(palette.Categories[0]);

            Assert.EndsWith("&categoryId=c2", category);
            Assert.DoesNotContain("categoryId", _server.To("GET /catalog-assets").Last().Query);
            Assert.True(Assert.Single(favorites).IsFavorite);
            Assert.Equal("a2", favorites[0].Id);
            Assert.Equal("a1", Assert.Single(recent).Id);
            Assert.False(recent[0].IsFavorite);
            // a2 keeps its favourite mark when listed under All assets.
            Assert.True(palette.Assets.Single(a => a.Id == "a2").IsFavorite);
        }

        [Fact]
        public async Task Selecting_an_asset_loads_its_detail()
        {
            var palette = await SignedIn();
            var door = palette.Assets[0];

            // The detail loads without being awaited here, so the test polls with Temp.Eventually
            // until the model label shows the block name from the a1 detail.
            palette.SelectedAsset = door;

            await Temp.Eventually(() => door.ModelLabel == "DOOR-900");
            // Both formats from the a1 detail, dxf and dwg.
            Assert.Equal(2, door.Asset.Formats.Count);
            Assert.True(palette.InsertCommand.CanExecute(null));
        }

        [Fact]
        public async Task Insert_downloads_the_default_format_inserts_it_and_remembers_it_and_the_next_comes_from_the_cache()
        {
            var palette = await SignedIn();
            palette.SelectedAsset = palette.Assets[0];

            await palette.InsertCommand.ExecuteAsync();
            // The second insert must reuse the cached file, so only one download token is
            // requested.
            await palette.InsertCommand.ExecuteAsync();

            Assert.Equal(2, _platform.Calls.Count);
            Assert.Equal(new[] { "DOOR-900", "A-DOOR" }, _platform.Calls[0].Skip(1));
            // The cached file holds the served bytes, whose SHA-256 matches the checksum in the
            // detail.
            Assert.Equal(TestLibrary.Dwg, File.ReadAllBytes(_platform.Calls[0][0]));
            Assert.StartsWith(Path.Combine(_folder, "cache", "files"), _platform.Calls[0][0]);
            // Both inserts pass the same cached path, block and layer.
            Assert.Equal(_platform.Calls[0], _platform.Calls[1]);
            Assert.Contains("\"formatId\":\"f1\"", Assert.Single(_server.To("POST /catalog-download-token")).Text);
            Assert.Equal(new[] { "a1" }, await _services.Recent.GetIdsAsync());
            Assert.Equal("Door 900 inserted.", palette.StatusMessage);
        }

        [Fact]
        public async Task A_cancelled_insert_is_not_remembered()
        {
            var palette = await SignedIn();
            // The platform reports the point pick as declined.
            _platform.Picks = false;
            palette.SelectedAsset = palette.Assets[0];

            await palette.InsertCommand.ExecuteAsync();

            // The insert still reached the platform once; only the recent list and the message
            // show the cancel.
            Assert.Single(_platform.Calls);
            Assert.Empty(await _services.Recent.GetIdsAsync());
            Assert.Equal("Insert cancelled.", palette.StatusMessage);
        }

        [Fact]
        public async Task Logout_clears_the_library()
        {
            var palette = await SignedIn();
            palette.SelectedAsset = palette.Assets[0];

            // Logout with an asset selected must also clear the selection and disable Insert.
            await palette.LogoutCommand.ExecuteAsync();

            Assert.False(palette.IsLicensed);
            Assert.Empty(palette.Categories);
            Assert.Empty(palette.Assets);
            Assert.Null(palette.SelectedAsset);
            Assert.False(palette.InsertCommand.CanExecute(null));
            Assert.Equal(TestLibrary.Sentence("missing_license"), palette.StatusMessage);
            Assert.Null(new DpapiLicenseStore(Path.Combine(_folder, "license.bin")).Load());
        }

        [Fact]
        public async Task Feedback_lists_the_tickets_sends_a_new_one_and_shows_a_refusal()
        {
            var palette = await SignedIn();
            // The first submission is accepted; the route is switched to a 400 refusal below.
            _server.Json("POST /feedback", "{\"ticket\":{\"id\":\"t2\"}}");

            await palette.OpenFeedbackAsync();
            palette.FeedbackKind = "wish";
            palette.FeedbackSubject = "Hatches";
            palette.FeedbackBody = "More of them";
            await palette.SubmitFeedbackCommand.ExecuteAsync();
            _server.Json("POST /feedback", "{\"error\":\"subject_required\",\"message\":\"Add a subject.\"}", 400);
            // Sent again, after the accepted submission cleared the subject; the server's refusal
            // message becomes the status.
            await palette.SubmitFeedbackCommand.ExecuteAsync();

            Assert.True(palette.IsFeedbackOpen);
            Assert.Equal("Crash", Assert.Single(palette.FeedbackTickets).Subject);
            // Two list fetches in all, across opening the panel and the submissions.
            Assert.Equal(2, _server.To("GET /feedback").Count);
            Assert.StartsWith("{\"kind\":\"wish\",\"subject\":\"Hatches\",\"body\":\"More of them\"", _server.To("POST /feedback")[0].Text);
            Assert.Equal("", palette.FeedbackSubject);
            Assert.Equal("Add a subject.", palette.StatusMessage);
        }

        [Fact]
        public async Task The_script_library_is_refreshed_from_the_catalogue()
        {
            var palette = await SignedIn();

            await palette.ShowScriptsCommand.ExecuteAsync();

            Assert.True(palette.IsScriptsOpen);
            Assert.Equal("Purge all", Assert.Single(palette.ScriptTools).Name);
            // The script body is written to the catalogue scripts folder under its file_name.
            Assert.True(File.Exists(Path.Combine(_folder, "scripts", "purge.scr")));
        }

        [Fact]
        public async Task An_available_add_in_update_downloads_to_ready()
        {
            var palette = await SignedIn();
            // No server_time here; count 2 plus wiki_new_count 1 gives the total of 3 asserted
            // below.
            _server.Json("GET /catalog-updates", "{\"count\":2,\"wiki_new_count\":1}");

            await palette.CheckForUpdatesAsync();
            await palette.CheckAppUpdateAsync(manual: true);
            await palette.DownloadAppUpdateCommand.ExecuteAsync();

            Assert.Equal(3, palette.LibraryUpdates!.TotalCount);
            Assert.Equal(AppUpdatePhase.Ready, palette.AppUpdateStatus!.Phase);
            Assert.Equal("Version 99.0.0 is downloaded. It installs when you close AutoCAD.", palette.StatusMessage);
            // Once the update is Ready, the download command is disabled.
            Assert.False(palette.DownloadAppUpdateCommand.CanExecute(null));
        }
    }
}
