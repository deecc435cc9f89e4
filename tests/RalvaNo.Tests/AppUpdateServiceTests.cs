/*
 * Drives AppUpdateService against a local CatalogServer that serves a manifest and an installer. A
 * temporary folder takes the downloads. The launcher is a stub that records the file path instead
 * of running it, and the other-host check reads a flag that a test flips. Static parsing and
 * version helpers are tested directly, without the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RalvaNo.Core.Services;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class AppUpdateServiceTests : IDisposable
    {
        /// <summary>
        /// These bytes are served as the installer, and a launched file is compared against them.
        /// </summary>
        public static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer 3.0.0");
        private readonly CatalogServer _server = new CatalogServer();
        private readonly string _updates = Temp.Folder();
        /// <summary>
        /// The launcher stub records each file it is asked to start and always reports success.
        /// </summary>
        private readonly List<string> _launched = new List<string>();
        private bool _otherHost;

        public void Dispose() => _server.Dispose();

        /// <summary>A manifest whose acad release is version, with the installer served beside it.</summary>
        public static string Manifest(CatalogServer server, string version, string? sha256 = null)
        {
            server.Open("GET /setup.exe", Installer);
            return "{\"products\":{\"acad\":{\"version\":\"" + version + "\",\"url\":\"" + server.BaseUrl + "setup.exe\"," +
                "\"sha256\":\"" + (sha256 ?? CatalogServer.Sha256(Installer)) + "\",\"size\":" + Installer.Length + "}}}";
        }

        /// <summary>
        /// Registers the manifest route and builds a service whose current version is 2.5.1, the
        /// baseline every version comparison in these tests uses.
        /// </summary>
        private AppUpdateService Service(string manifest, bool enabled = true)
        {
            _server.Open("GET /update.json", Encoding.UTF8.GetBytes(manifest));
            return new AppUpdateService(new AppUpdateOptions
            {
                Enabled = enabled,
                ManifestUrl = _server.BaseUrl + "update.json",
                CurrentVersion = "2.5.1",
                UpdatesDirectory = _updates,
                Launcher = (file, args) => { _launched.Add(file); return true; },
                OtherHostsRunning = _ => _otherHost,
            });
        }

        [Fact]
        public void The_manifest_offers_only_a_complete_release_from_an_allowed_host()
        {
            const string https = "https://updates.ralvano.example/update.json";
            string Entry(string url, string hash, string extra = "") =>
                "{\"products\":{\"acad\":{\"version\":\"v3.0.0\",\"url\":\"" + url + "\",\"sha256\":\"" + hash + "\"" + extra + "}}}";
            string hash = new string('A', 64);

            // The leading "v" is stripped, the hash is lowercased, a min_supported of 2.6 above
            // 2.5.1 makes the release mandatory, and notes are trimmed with blank ones dropped.
            var release = AppUpdateService.ParseManifest(
                Entry("https://updates.ralvano.example/s.exe", hash, ",\"min_supported\":\"2.6\",\"notes\":[\" Faster \",\"\"]"), "acad", "2.5.1", https);

            Assert.Equal("3.0.0", release.Version);
            Assert.Equal(new string('a', 64), release.Sha256);
            Assert.True(release.Mandatory);
            Assert.Equal(new[] { "Faster" }, release.Notes);
            // A min_supported of 2.5, below the current 2.5.1, is not mandatory.
            Assert.False(AppUpdateService.ParseManifest(Entry("https://updates.ralvano.example/s.exe", hash, ",\"min_supported\":\"2.5\""), "acad", "2.5.1", https).Mandatory);
            // Each null is a rejected entry: a product the manifest lacks, a hash shorter than 64
            // characters, plain HTTP under an HTTPS manifest, or a different host.
            Assert.Null(AppUpdateService.ParseManifest(Entry("https://updates.ralvano.example/s.exe", hash), "bricscad", "2.5.1", https));
            Assert.Null(AppUpdateService.ParseManifest(Entry("https://updates.ralvano.example/s.exe", "12ab"), "acad", "2.5.1", https));
            Assert.Null(AppUpdateService.ParseManifest(Entry("http://updates.ralvano.example/s.exe", hash), "acad", "2.5.1", https));
            Assert.Null(AppUpdateService.ParseManifest(Entry("https://elsewhere.example/s.exe", hash), "acad", "2.5.1", https));
            // A loopback HTTP URL is refused under an HTTPS manifest but accepted when the
            // manifest itself was fetched over loopback HTTP.
            Assert.Null(AppUpdateService.ParseManifest(Entry("http://127.0.0.1/s.exe", hash), "acad", "2.5.1", https));
            Assert.NotNull(AppUpdateService.ParseManifest(Entry("http://127.0.0.1/s.exe", hash), "acad", "2.5.1", "http://127.0.0.1/u.json"));
            // A document without products is a format error, not a null.
            Assert.Throws<FormatException>(() => AppUpdateService.ParseManifest("{\"items\":[]}", "acad", "2.5.1", https));
        }

        [Fact]
        public async Task A_check_gives_available_up_to_date_or_disabled()
        {
            Assert.Equal(AppUpdatePhase.Available, (await Service(Manifest(_server, "3.0.0")).CheckAsync()).Phase);
            Assert.Equal(AppUpdatePhase.UpToDate, (await Service(Manifest(_server, "2.5.1")).CheckAsync()).Phase);
            // The request count is taken so the disabled check can be shown to make no request,
            // even when forced.
            int requests = _server.Requests.Count;
            Assert.Equal(AppUpdatePhase.Disabled, (await Service(Manifest(_server, "3.0.0"), enabled: false).CheckAsync(force: true)).Phase);
            Assert.Equal(requests, _server.Requests.Count);
        }

        [Fact]
        public async Task A_verified_download_is_ready_and_launches_unless_another_host_runs()
        {
            var updater = Service(Manifest(_server, "3.0.0"));
            await updater.CheckAsync();

            // The download is tried while another host is running and then after it closes, to
            // show that only the second launch goes through.
            var ready = await updater.DownloadAsync();
            _otherHost = true;
            bool blocked = updater.LaunchPendingInstaller();
            _otherHost = false;
            bool launched = updater.LaunchPendingInstaller();

            Assert.Equal(AppUpdatePhase.Ready, ready.Phase);
            Assert.False(blocked);
            Assert.True(launched);
            // Exactly one launch happened, and it started the verified bytes.
            string file = Assert.Single(_launched);
            Assert.Equal(Installer, File.ReadAllBytes(file));
            // A fresh service over the same folder reports Ready, so a verified installer persists
            // between runs.
            Assert.Equal(AppUpdatePhase.Ready, (await Service(Manifest(_server, "3.0.0")).CheckAsync()).Phase);
        }

        [Fact]
        public async Task A_download_that_does_not_match_the_hash_is_discarded()
        {
            var updater = Service(Manifest(_server, "3.0.0", new string('b', 64)));
            await updater.CheckAsync();

            var status = await updater.DownloadAsync();

            // The phase falls back to Available. The "*.exe*" pattern also catches partial files,
            // so none may be left. Nothing is pending to launch.
            Assert.Equal(AppUpdatePhase.Available, status.Phase);
            Assert.Contains("did not match", status.Message);
            Assert.Empty(Directory.GetFiles(_updates, "*.exe*"));
            Assert.False(updater.LaunchPendingInstaller());
        }

        [Fact]
        public void Versions_are_cleaned_and_compared_by_number()
        {
            // Clean keeps only the dotted numbers: a leading word or "v" and anything from "-" or
            // "+" on are dropped.
            Assert.Equal("30.1.16", AppVersionInfo.Clean("30.1.16-plugin+deadbeef"));
            Assert.Equal("2.5", AppVersionInfo.Clean("v2.5"));
            Assert.Equal("2.5", AppVersionInfo.Clean("build 2.5"));
            // The comparison is numeric, so 10 beats 9 in the second component.
            Assert.True(AppVersionInfo.IsNewer("2.10.0", "2.9.9"));
            // Build metadata and the "v" are ignored, so equal versions are not newer.
            Assert.False(AppVersionInfo.IsNewer("2.5.1+abc", "v2.5.1"));
            // As asserted, a bare "3" does not count as newer than "2.5.1".
            Assert.False(AppVersionInfo.IsNewer("3", "2.5.1"));
            // An unreadable version is treated as older than any numbered one.
            Assert.True(AppVersionInfo.IsNewer("2.5.1", "unknown"));
        }
    }
}
