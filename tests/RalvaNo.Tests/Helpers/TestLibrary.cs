/*
 * Builds the fixture catalogue and the full service graph the plug-in composes, so palette tests
 * run the real services end to end against a CatalogServer. Serve registers every route those
 * services call and returns the server still running, so tests can override single routes.
 * Services wires one session and one API client into every service, with the cache, favourites,
 * recent list, licence file, scripts and updates all kept under one folder. RecordingPlatform
 * takes the CAD side, so tests can read the path, block and layer of each insert and choose
 * whether the point pick succeeds.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using RalvaNo.ApiClient;
using RalvaNo.Cache;
using RalvaNo.Core;
using RalvaNo.Core.Platform;
using RalvaNo.Core.Services;
using RalvaNo.Security;

namespace RalvaNo.Tests.Helpers
{
    /// <summary>
    /// A small catalogue on a <see cref="CatalogServer"/> that answers for Key: the Doors category,
    /// a door with a DWG block and a window, feedback, scripts, library updates and a newer add-in.
    /// </summary>
    public static class TestLibrary
    {
        public const string Key = "CAD-TEST-KEY";
        /// <summary>
        /// Served as the door's DWG download; their SHA-256 is also the checksum in the a1 detail,
        /// so a download can be checked against it.
        /// </summary>
        public static readonly byte[] Dwg = Encoding.ASCII.GetBytes("AC1032 DOOR-900");

        public static CatalogServer Serve()
        {
            var server = new CatalogServer { LicenseKey = Key };
            // The list entry for a1 names f1 as its default format; the detail below repeats f1
            // with is_default true, the recommended layer and the block name an insert uses.
            string door = "{\"id\":\"a1\",\"name\":\"Door 900\",\"access_tier\":\"free\",\"default_format\":{\"id\":\"f1\",\"file_extension\":\"dwg\"}}";
            server.Json("GET /catalog-categories",
                "{\"categories\":[{\"id\":\"c1\",\"name\":\"Doors\",\"children\":[{\"id\":\"c2\",\"parent_id\":\"c1\",\"name\":\"Single\"}]}]}");
            server.Json("GET /catalog-assets", "{\"assets\":[" + door + ",{\"id\":\"a2\",\"name\":\"Window\"}]}");
            server.Json("GET /catalog-assets/a1", "{\"asset\":" + door + ",\"formats\":[{\"id\":\"f0\",\"file_extension\":\"dxf\"}," +
                "{\"id\":\"f1\",\"is_default\":true,\"file_extension\":\"dwg\",\"recommended_layer\":\"A-DOOR\",\"checksum\":\"" +
                CatalogServer.Sha256(Dwg) + "\",\"insertion_metadata\":{\"block_name\":\"DOOR-900\"}}]}");
            // a2's detail lists no formats and its list entry names no default format.
            server.Json("GET /catalog-assets/a2", "{\"asset\":{\"id\":\"a2\",\"name\":\"Window\"}}");
            // The download token points back at this server's open file route, so the file is
            // fetched without a licence key.
            server.Json("POST /catalog-download-token", "{\"url\":\"" + server.BaseUrl + "files/f1.dwg\",\"expires_in\":60}");
            server.Open("GET /files/f1.dwg", Dwg);
            server.Json("GET /catalog-updates", "{\"count\":0,\"server_time\":\"2026-12-01T10:00:00Z\"}");
            server.Json("GET /feedback", "{\"tickets\":[{\"id\":\"t1\",\"kind\":\"bug\",\"subject\":\"Crash\"}]}");
            server.Json("GET /catalog-scripts", "{\"scripts\":[{\"id\":\"s1\",\"name\":\"Purge all\",\"file_name\":\"purge.scr\",\"script_body\":\"-PURGE A * N\"}]}");
            // The manifest offers 99.0.0, above the CurrentVersion 2.5.1 set in Services, so the
            // add-in update shows as available.
            server.Open("GET /update.json", Encoding.UTF8.GetBytes(AppUpdateServiceTests.Manifest(server, "99.0.0")));
            return server;
        }

        /// <summary>The sentence LicenseMessages gives a licence code, as the palette shows it.</summary>
        public static string Sentence(string code)
        {
            var advice = LicenseMessages.Describe(code);
            // Joins headline and advice with one space, giving the exact string tests compare with
            // StatusMessage.
            return advice.Headline + " " + advice.WhatToDo;
        }

        /// <summary>
        /// The services the plug-in composes, on the real classes, with every file in folder and
        /// the licence key storedKey already stored.
        /// </summary>
        public static RalvaNoServices Services(CatalogServer server, string folder, ICadPlatformAdapter platform, string? storedKey)
        {
            // One session object is shared by every service built here.
            var session = new RalvaNoSession { DeviceFingerprint = "fp", AppVersion = "2.5.1" };
            var api = new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = server.BaseUrl, AnonKey = "anon" });
            var paths = new CachePaths(Path.Combine(folder, "cache"));
            var cache = new FileSystemCacheService(paths);
            var store = new DpapiLicenseStore(Path.Combine(folder, "license.bin"));
            // With storedKey null nothing is saved, so the palette opens unlicensed.
            if (storedKey != null) store.Save(storedKey);
            var license = new LicenseService(api, session, store);
            var devices = new DeviceSessionService(api, session, license, "DESK-1", "Windows 11");
            // Bundled scripts are read from Scripts and catalogue scripts written to scripts; the
            // two folder names differ only in case.
            var scripts = new CloudScriptToolService(api, session,
                new BundledScriptToolService(Path.Combine(folder, "Scripts")), Path.Combine(folder, "scripts"));
            // The same DeviceSessionService instance fills two of RalvaNoServices' parameters.
            return new RalvaNoServices(license, new CategoryService(api, session, cache), new AssetService(api, session),
                new JsonFavoritesService(paths), new JsonRecentAssetsService(paths), new CloudDownloadService(api, session, cache),
                devices, platform, new FeedbackService(api, session), new LibraryUpdateService(api, session, cache),
                new WikiService(api, session), scripts, devices)
            {
                AppUpdate = new AppUpdateService(new AppUpdateOptions
                {
                    ManifestUrl = server.BaseUrl + "update.json",
                    CurrentVersion = "2.5.1",
                    UpdatesDirectory = Path.Combine(folder, "updates"),
                }),
            };
        }
    }

    /// <summary>The CAD side of an insert, recording each call; Picks answers the point prompt.</summary>
    public sealed class RecordingPlatform : ICadPlatformAdapter
    {
        public bool Picks { get; set; } = true;
        public List<string[]> Calls { get; } = new List<string[]>();

        public bool InsertBlock(string dwgPath, string blockName, string? layer)
        {
            // Each entry holds path, block name and layer in that order; the layer is recorded as
            // given, null included.
            Calls.Add(new[] { dwgPath, blockName, layer! });
            // Picks false makes the insert behave as if the user cancelled the point prompt.
            return Picks;
        }
    }
}
