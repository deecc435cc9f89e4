/*
 * Checks CloudScriptToolService, which fetches scripts, writes their bodies as files in a cache
 * folder, persists the catalogue without bodies, and falls back to a bundled folder. A refresh
 * that yields nothing keeps the last list, and a script path resolves to the cached file first,
 * then the bundled one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Core.Services;
using RalvaNo.Models;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class CloudScriptToolServiceTests : IDisposable
    {
        /// <summary>
        /// Two scripts: the first has a body and a plain file name; the second's file name climbs
        /// out of the folder with "../".
        /// </summary>
        private const string Scripts =
            "{\"scripts\":[{\"id\":\"s1\",\"name\":\"Purge all\",\"command\":\"PURGEALL\",\"file_name\":\"purge.scr\"," +
            "\"script_body\":\"-PURGE A * N\",\"sha256\":\"abc\"},{\"id\":\"s2\",\"name\":\"Escape\",\"file_name\":\"../escape.scr\"," +
            "\"script_body\":\"ERASE ALL\"}]}";
        private readonly CatalogServer _server = new CatalogServer { LicenseKey = "CAD-KEY" };
        private readonly RalvaNoSession _session = new RalvaNoSession { LicenseKey = "CAD-KEY" };
        private readonly string _folder = Temp.Folder();

        /// <summary>
        /// The bundled folder and the cache both live under one temporary folder, so a test can
        /// check that nothing lands beside them.
        /// </summary>
        private CloudScriptToolService Service(string bundled = "bundled") => new CloudScriptToolService(
            new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = _server.BaseUrl }), _session,
            new BundledScriptToolService(Path.Combine(_folder, bundled)), Path.Combine(_folder, "cache"));

        public void Dispose() => _server.Dispose();

        [Fact]
        public async Task A_refresh_writes_the_scripts_and_persists_the_catalogue_without_them()
        {
            _server.Json("GET /catalog-scripts", Scripts);

            await Service().RefreshAsync();
            // A new instance stands in for a restart and must read the persisted catalogue.
            var restarted = Service();

            Assert.Equal("platform=AUTOCAD", _server.Requests[0].Query);
            Assert.Equal("-PURGE A * N", File.ReadAllText(Path.Combine(_folder, "cache", "purge.scr")));
            // The escaping name must not write a file into the parent folder.
            Assert.False(File.Exists(Path.Combine(_folder, "escape.scr")));
            // The persisted catalogue must not contain the script bodies.
            Assert.DoesNotContain("PURGE A", File.ReadAllText(Path.Combine(_folder, "cache", "scripts-catalog.json")));
            Assert.Equal(new[] { "s1", "s2" }, restarted.GetTools().Select(t => t.Id));
            // Reloaded tools carry no body; their path resolves to the file written in the cache.
            Assert.Null(restarted.GetTools()[0].ScriptBody);
            Assert.Equal(Path.Combine(_folder, "cache", "purge.scr"), restarted.ResolveScriptPath(restarted.GetTools()[0]));
        }

        [Fact]
        public async Task An_empty_offline_or_unlicensed_refresh_keeps_the_last_list()
        {
            _server.Json("GET /catalog-scripts", Scripts);
            var scripts = Service();
            await scripts.RefreshAsync();

            // An empty list, a 503 and a refresh with a blanked licence key each leave the two
            // earlier tools.
            _server.Json("GET /catalog-scripts", "{\"scripts\":[]}");
            await scripts.RefreshAsync();
            _server.Json("GET /catalog-scripts", "{\"error\":\"unavailable\"}", 503);
            await scripts.RefreshAsync();
            _session.LicenseKey = "";
            await scripts.RefreshAsync();

            // Four refreshes give three requests, so the unlicensed refresh sends nothing.
            Assert.Equal(3, _server.To("GET /catalog-scripts").Count);
            Assert.Equal(2, scripts.GetTools().Count);
        }

        [Fact]
        public void A_script_not_in_the_cache_resolves_to_the_bundled_copy()
        {
            string bundled = Directory.CreateDirectory(Path.Combine(_folder, "Scripts")).FullName;
            // The bundled catalogue uses PascalCase keys, unlike the server reply.
            File.WriteAllText(Path.Combine(bundled, "scripts-catalog.json"), "[{\"Id\":\"b1\",\"Name\":\"Audit\",\"FileName\":\"audit.scr\"}]");
            File.WriteAllText(Path.Combine(bundled, "audit.scr"), "AUDIT Y");

            var scripts = Service("Scripts");
            var tool = Assert.Single(scripts.GetTools());

            // With nothing in the cache, the path resolves to the bundled copy; a file that exists
            // nowhere gives null.
            Assert.Equal(Path.Combine(bundled, "audit.scr"), scripts.ResolveScriptPath(tool));
            Assert.Null(scripts.ResolveScriptPath(new ScriptTool { Id = "x", FileName = "missing.scr" }));
        }
    }
}
