/*
 * Tests the plug-in as AutoCAD loads it: through the static RalvaNoHost services, its commands and
 * its Config loader. For RALVANOVERSION it runs AutoCAD.exe as a separate process with the plug-in
 * DLL. HostFixture points the host at one shared CatalogServer and data folder through environment
 * variables before first reading RalvaNoHost.Services, so the static services are built against
 * them once for the test class. WithConfig sets process-wide environment variables and a config
 * file beside the plug-in, then restores both, so config tests share the process without leaking
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RalvaNo.AutoCAD;
using RalvaNo.Core.Services;
using RalvaNo.Security;
using RalvaNo.Tests.Helpers;
using RalvaNo.UI.ViewModels;
using Xunit;

namespace RalvaNo.Tests
{
    /// <summary>
    /// The plug-in's services, created once a process, point at this catalogue and keep their
    /// files in Data.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public HostFixture()
        {
            // These must be set before RalvaNoHost.Services is first read below; the host then
            // writes under Data, which is why tests look in Data/RalvaNo.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("RALVANO_BASE_URL", Server.BaseUrl);
            Environment.SetEnvironmentVariable("RALVANO_UPDATE_URL", Server.BaseUrl + "update.json");
            // A manifest naming the running version, so a check against current.json finds nothing
            // newer.
            Server.Open("GET /current.json", Encoding.UTF8.GetBytes(AppUpdateServiceTests.Manifest(Server, AppVersionInfo.Current)));
            // Reading the property builds the host services now, while the variables above are in
            // place.
            _ = RalvaNoHost.Services;
        }

        /// <summary>
        /// Property initialisers run before the constructor body, so Server and Data already exist
        /// when the constructor uses them.
        /// </summary>
        public CatalogServer Server { get; } = TestLibrary.Serve();
        public string Data { get; } = Temp.Folder();

        public void Dispose() => Server.Dispose();
    }

    public class HostTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// The folder holding the test binaries, where AutoCAD.exe and RalvaNo.AutoCAD.dll are
        /// expected.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly HostFixture _host;

        public HostTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>Pipes input into the AutoCAD stand-in with the plug-in's path and gives what it printed.</summary>
        private string StandIn(string input, string updateUrl, string updates = "")
        {
            // Runs AutoCAD.exe under mono, with the plug-in DLL path as its argument. Input is
            // written and stdin is then closed, so the process reaches end of input and exits.
            var start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(Bin, "AutoCAD.exe") + "\" \"" + Path.Combine(Bin, "RalvaNo.AutoCAD.dll") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The child gets its own data folder and update settings through its environment,
            // leaving this process's variables untouched.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Temp.Folder();
            start.EnvironmentVariables["RALVANO_UPDATE_URL"] = updateUrl;
            start.EnvironmentVariables["RALVANO_UPDATES"] = updates;
            using (var process = Process.Start(start)!)
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so everything printed is
                // captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Saves each listed variable's old value (null when unset) and restores it in finally. The
        /// config file is deleted even when check throws. An empty json writes no file, so only the
        /// environment applies.
        /// </summary>
        private static void WithConfig(string json, Dictionary<string, string?> environment, Action check)
        {
            // Beside the plug-in as the test runner loaded it, where Config looks.
            string file = Path.Combine(Path.GetDirectoryName(typeof(RalvaNoHost).Assembly.Location)!, "ralvano.config.json");
            var saved = new Dictionary<string, string?>();
            foreach (var pair in environment)
            {
                saved[pair.Key] = Environment.GetEnvironmentVariable(pair.Key);
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
            try
            {
                if (json.Length > 0) File.WriteAllText(file, json);
                check();
            }
            finally
            {
                File.Delete(file);
                foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }

        [Theory]
        [InlineData("update.json", "", "\nVersion 99.0.0 is available. Type RALVANO and click Update.\n")]
        [InlineData("current.json", "", "\nYou have the latest version.\n")]
        [InlineData("update.json", "Off", "\nUpdates are managed by your administrator.\n")]
        [InlineData("closed", "", "\nCould not check for updates: ")]
        public void RALVANOVERSION_prints_the_version_and_whether_a_newer_one_exists(string manifest, string updates, string answer)
        {
            // "closed" probes a fresh port that nothing listens on, so the check fails and the
            // output carries the failure sentence.
            string url = manifest == "closed"
                ? "http://127.0.0.1:" + CatalogServer.FreePort() + "/update.json"
                : _host.Server.BaseUrl + manifest;

            // The updates argument becomes RALVANO_UPDATES in the child; "Off" makes it print the
            // administrator line instead of checking.
            string output = StandIn("RALVANOVERSION\n", url, updates);

            Assert.Contains("\nRalvaNo version " + AppVersionInfo.Current + ". Checking for a newer version...", output);
            Assert.Contains(answer, output);
        }

        [Fact]
        public async Task RALVANOLOGOUT_removes_the_stored_key_and_signs_the_palette_out()
        {
            // Signs in through the shared host services, leaving a stored key and a licensed state
            // for the command to undo.
            Assert.True((await RalvaNoHost.Services.License.LoginAsync(TestLibrary.Key)).Success);

            new Commands().Logout();

            // The host keeps its licence file under Data/RalvaNo because of the XDG_DATA_HOME
            // value the fixture set.
            Assert.Null(new DpapiLicenseStore(Path.Combine(_host.Data, "RalvaNo", "license.bin")).Load());
            Assert.False(RalvaNoHost.Services.License.Current.IsLicensed);
            // PaletteHost's view model shows the missing-licence sentence, so logout also reaches
            // the palette.
            Assert.Equal(TestLibrary.Sentence("missing_license"), PaletteHost.ViewModel.StatusMessage);
        }

        [Fact]
        public void The_config_file_wins_for_the_catalogue_and_the_environment_for_the_update_url()
        {
            // The file and the environment name different ports for each setting, so the asserts
            // show which source won.
            WithConfig(
                "{\"BaseUrl\":\"http://127.0.0.1:1/file\",\"AnonKey\":\"file-key\",\"UpdateManifestUrl\":\"http://127.0.0.1:1/file.json\",\"Updates\":\"on\"}",
                new Dictionary<string, string?>
                {
                    ["RALVANO_BASE_URL"] = "http://127.0.0.1:2/env", ["RALVANO_ANON_KEY"] = "env-key",
                    ["RALVANO_UPDATE_URL"] = "http://127.0.0.1:2/env.json",
                },
                () =>
                {
                    var options = Config.LoadOptions();
                    var updates = Config.LoadUpdateOptions();
                    Assert.Equal("http://127.0.0.1:1/file", options.BaseUrl);
                    Assert.Equal("file-key", options.AnonKey);
                    // The update URL comes from RALVANO_UPDATE_URL even though the file names one
                    // too.
                    Assert.Equal("http://127.0.0.1:2/env.json", updates.ManifestUrl);
                    Assert.True(updates.Enabled);
                });
        }

        [Fact]
        public void Only_the_off_words_switch_updates_off_and_the_environment_cannot_switch_them_back_on()
        {
            // Case and surrounding spaces do not matter for the off words.
            foreach (string word in new[] { "off", " OFF ", "0", "false", "no", "Disabled" })
                WithConfig("", new Dictionary<string, string?> { ["RALVANO_UPDATES"] = word },
                    () => Assert.False(Config.LoadUpdateOptions().Enabled));
            foreach (string word in new[] { "on", "yes", "1" })
                WithConfig("", new Dictionary<string, string?> { ["RALVANO_UPDATES"] = word },
                    () => Assert.True(Config.LoadUpdateOptions().Enabled));
            // The file's off beats RALVANO_UPDATES on.
            WithConfig("{\"Updates\":\"off\"}", new Dictionary<string, string?> { ["RALVANO_UPDATES"] = "on" },
                () => Assert.False(Config.LoadUpdateOptions().Enabled));
        }

        [Fact]
        public async Task An_insert_places_the_block_where_the_user_picks_on_its_layer()
        {
            // Uses the host's shared services, so the login and the recent list carry across tests
            // in this class.
            var palette = new LibraryViewModel(RalvaNoHost.Services) { LicenseKey = TestLibrary.Key };
            await palette.LoginCommand.ExecuteAsync();
            palette.SelectedAsset = palette.Assets[0];
            // The Document reads the picked point from this reader; "12.5,40" becomes the block
            // position, with Z 0.
            var drawing = new Document(new StringReader("12.5,40\n"), new StringWriter());
            Application.DocumentManager.MdiActiveDocument = drawing;

            await palette.InsertCommand.ExecuteAsync();
            // An empty line answers the point prompt with nothing, and the insert treats that as a
            // cancel.
            var cancelled = new Document(new StringReader("\n"), new StringWriter());
            Application.DocumentManager.MdiActiveDocument = cancelled;
            await palette.InsertCommand.ExecuteAsync();

            var door = Assert.IsType<BlockReference>(Assert.Single(drawing.Database.ModelSpace.Entities));
            Assert.Equal("DOOR-900", door.Name);
            Assert.Equal("A-DOOR", door.Layer);
            Assert.Equal(new Point3d(12.5, 40, 0), door.Position);
            // The block definition keeps the path of the cached file it was loaded from.
            string cached = drawing.Database.Blocks["DOOR-900"].SourcePath!;
            Assert.StartsWith(Path.Combine(_host.Data, "RalvaNo", "cache", "files"), cached);
            Assert.Equal(TestLibrary.Dwg, File.ReadAllBytes(cached));
            Assert.Equal("a1", (await RalvaNoHost.Services.Recent.GetIdsAsync())[0]);
            // The cancelled insert leaves neither a block reference nor a block definition in its
            // drawing.
            Assert.Empty(cancelled.Database.ModelSpace.Entities);
            Assert.Empty(cancelled.Database.Blocks);
        }
    }
}
