/*
 * Registers the AutoCAD commands for RalvaNo, most of which open one shared palette that hosts the
 * WPF library view and then drive its view model. PaletteHost keeps the palette and view model in
 * static fields, creates both on first use, and reuses them for every later command. Config builds
 * API and update options from environment variables and an optional JSON file next to the
 * assembly, and it skips any value that is blank. RALVANOVERSION bypasses the palette and runs the
 * update check synchronously, printing the result to the command line.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using RalvaNo.ApiClient;
using RalvaNo.Core.Services;
using RalvaNo.UI;
using RalvaNo.UI.ViewModels;
using RalvaNo.UI.Views;
using System.Drawing;
using System.Windows.Forms.Integration;

namespace RalvaNo.AutoCAD
{
    /// <summary>AutoCAD command surface for RalvaNo.</summary>
    public sealed class Commands
    {
        /// <summary>
        /// RALVANO, RALVANOLIBRARY, RALVANOLOGIN and RALVANOSETTINGS all just call Show, so each
        /// opens the same palette in whatever section it currently shows.
        /// </summary>
        [CommandMethod("RALVANO")]
        public void RalvaNo()
        {
            PaletteHost.Show();
        }

        [CommandMethod("RALVANOLIBRARY")]
        public void Library()
        {
            PaletteHost.Show();
        }

        [CommandMethod("RALVANOLOGIN")]
        public void Login()
        {
            PaletteHost.Show();
        }

        [CommandMethod("RALVANOLOGOUT")]
        public void Logout()
        {
            // Goes through ViewModel without calling Show, so logging out creates the view model
            // if needed but never creates or shows the palette.
            PaletteHost.ViewModel.LogoutCommand.Execute(null);
        }

        /// <summary>
        /// Inserts the selected asset through the library view's insert command,
        /// opening the library first.
        /// </summary>
        [CommandMethod("RALVANOINSERT")]
        public void Insert()
        {
            PaletteHost.Show();
            var viewModel = PaletteHost.ViewModel;
            // When no asset is selected, or the command refuses, nothing is inserted and the user
            // only sees the palette open, with no message.
            if (viewModel.SelectedAsset is not null && viewModel.InsertCommand.CanExecute(null))
            {
                viewModel.InsertCommand.Execute(null);
            }
        }

        [CommandMethod("RALVANOSETTINGS")]
        public void Settings()
        {
            PaletteHost.Show();
        }

        [CommandMethod("RALVANOFEEDBACK")]
        public void Feedback()
        {
            PaletteHost.ShowFeedback();
        }

        /// <summary>
        /// Opens the palette's Updates section and checks for library and
        /// application updates.
        /// </summary>
        [CommandMethod("RALVANOUPDATE")]
        public void Update()
        {
            PaletteHost.ShowUpdates();
        }

        [CommandMethod("RALVANOSCRIPTS")]
        public void Scripts()
        {
            PaletteHost.ShowScripts();
        }

        /// <summary>
        /// Reports the published version and, when a newer one exists, where to
        /// get it. The install waits for AutoCAD to close, and updates can be
        /// switched off by the administrator (Updates: off).
        /// </summary>
        [CommandMethod("RALVANOVERSION")]
        public void Version()
        {
            // With no active document there is nowhere to write output, so the command returns
            // silently.
            Editor editor = Application.DocumentManager?.MdiActiveDocument?.Editor;
            if (editor is null)
            {
                return;
            }

            try
            {
                IAppUpdateService updater = RalvaNoHost.Updater;
                editor.WriteMessage($"\nRalvaNo version {updater.CurrentVersion}. Checking for a newer version...");
                // Blocks the command on the async check; GetAwaiter().GetResult() rethrows the
                // original exception rather than an AggregateException, so the catch below prints
                // its real message.
                AppUpdateStatus status = updater.CheckAsync(true, CancellationToken.None).GetAwaiter().GetResult();

                switch (status.Phase)
                {
                    case AppUpdatePhase.Available:
                        // Available and Ready are the only phases that read Release, and the
                        // null-forgiving operator assumes the status always carries it in those
                        // phases.
                        editor.WriteMessage($"\nVersion {status.Release!.Version} is available. Type RALVANO and click Update.\n");
                        break;
                    case AppUpdatePhase.Ready:
                        editor.WriteMessage($"\nVersion {status.Release!.Version} is downloaded. It installs when you close AutoCAD.\n");
                        break;
                    case AppUpdatePhase.UpToDate:
                        editor.WriteMessage("\nYou have the latest version.\n");
                        break;
                    case AppUpdatePhase.Disabled:
                        editor.WriteMessage("\nUpdates are managed by your administrator.\n");
                        break;
                    // Any other phase prints the status message, or a fallback text when the
                    // message is null.
                    default:
                        editor.WriteMessage("\n" + (status.Message ?? "Could not check for updates.") + "\n");
                        break;
                }
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\nCould not check for updates: " + ex.Message + "\n");
            }
        }
    }

    internal static class Config
    {
        /// <summary>
        /// The environment is read first and the file second, so a non-blank file value replaces an
        /// environment value; blank values on either side never clear an earlier one.
        /// </summary>
        public static RalvaNoApiOptions LoadOptions()
        {
            RalvaNoApiOptions options = new();
            string? env = System.Environment.GetEnvironmentVariable("RALVANO_BASE_URL");
            if (!string.IsNullOrWhiteSpace(env))
            {
                options.BaseUrl = env;
            }

            string? envKey = System.Environment.GetEnvironmentVariable("RALVANO_ANON_KEY");
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                options.AnonKey = envKey;
            }

            // Optional file next to this module: { "BaseUrl": "...", "AnonKey": "..." }
            try
            {
                // Falls back to the current directory when the assembly location has no directory
                // part.
                string module = System.IO.Path.GetDirectoryName(typeof(Config).Assembly.Location) ?? ".";
                string path = System.IO.Path.Combine(module, "ralvano.config.json");
                if (System.IO.File.Exists(path))
                {
                    // Deserialization either succeeds fully or throws before any assignment, so a
                    // malformed file leaves the environment values in place.
                    var cfg = System.Text.Json.JsonSerializer.Deserialize<FileConfig>(System.IO.File.ReadAllText(path));
                    if (cfg is not null)
                    {
                        if (!string.IsNullOrWhiteSpace(cfg.BaseUrl))
                        {
                            options.BaseUrl = cfg.BaseUrl;
                        }

                        if (!string.IsNullOrWhiteSpace(cfg.AnonKey))
                        {
                            options.AnonKey = cfg.AnonKey;
                        }
                    }
                }
            }
            catch
            {
                // Configuration problems must never break CAD startup.
            }

            return options;
        }

        /// <summary>Update settings from the config file and the environment.</summary>
        public static AppUpdateOptions LoadUpdateOptions()
        {
            // Defaults first, then the config file, then the environment, so RALVANO_UPDATE_URL
            // and RALVANO_UPDATES override the file. This is the opposite of LoadOptions, where
            // the file overrides the environment.
            AppUpdateOptions options = new() { Product = "acad" };
            try
            {
                string module = System.IO.Path.GetDirectoryName(typeof(Config).Assembly.Location) ?? ".";
                string path = System.IO.Path.Combine(module, "ralvano.config.json");
                if (System.IO.File.Exists(path))
                {
                    FileConfig? cfg = System.Text.Json.JsonSerializer.Deserialize<FileConfig>(System.IO.File.ReadAllText(path));
                    if (!string.IsNullOrWhiteSpace(cfg?.UpdateManifestUrl))
                    {
                        // The null-forgiving operator is sound here because the blank check above
                        // proves cfg is not null.
                        options.ManifestUrl = cfg!.UpdateManifestUrl;
                    }

                    if (IsOff(cfg?.Updates))
                    {
                        options.Enabled = false;
                    }
                }
            }
            catch
            {
                // Never break CAD startup over configuration.
            }

            string? envUrl = System.Environment.GetEnvironmentVariable("RALVANO_UPDATE_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                options.ManifestUrl = envUrl;
            }

            // Settings can only switch updates off, never back on: with Updates "off" in the file
            // and RALVANO_UPDATES set to "on", Enabled stays false.
            if (IsOff(System.Environment.GetEnvironmentVariable("RALVANO_UPDATES")))
            {
                options.Enabled = false;
            }

            return options;
        }

        /// <summary>
        /// Trims and lowercases before matching, so " OFF " gives "off" and returns true; null
        /// becomes "" and returns false, and any unrecognized text also returns false and leaves
        /// updates enabled.
        /// </summary>
        private static bool IsOff(string? value) =>
            (value ?? "").Trim().ToLowerInvariant() is "off" or "0" or "false" or "no" or "disabled";

        /// <summary>
        /// System.Text.Json matches these property names case-sensitively by default, so a key such
        /// as "baseUrl" is ignored.
        /// </summary>
        private sealed class FileConfig
        {
            public string? BaseUrl { get; set; }

            public string? AnonKey { get; set; }

            public string? UpdateManifestUrl { get; set; }

            public string? Updates { get; set; }
        }
    }

    internal static class PaletteHost
    {
        // Stable id lets Autodesk.AutoCAD.Windows.PaletteSet persist its layout.
        private static readonly Guid PaletteId = new("6F1B2C40-9C2E-4E4A-A0C7-CADF10000001");

        /// <summary>
        /// Both fields live for the life of the loaded assembly and are shared by every command and
        /// document.
        /// </summary>
        private static PaletteSet? _paletteSet;
        private static LibraryViewModel? _viewModel;

        /// <summary>
        /// Created on first access, whichever command touches it first, using the host's service
        /// container.
        /// </summary>
        public static LibraryViewModel ViewModel => _viewModel ??= new LibraryViewModel(RalvaNoHost.Services);

        public static void Show()
        {
            // Captured before the palette is created so the code below can tell a first open from
            // a reopen.
            bool created = _paletteSet is null;
            if (created)
            {
                _paletteSet = new PaletteSet("RalvaNo Library", PaletteId)
                {
                    // Auto-hide, properties menu and close button; the WPF library is one control.
                    Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new Size(720, 460),
                };

                // The view binds to the same view model the commands use, so changes made by
                // commands show in the palette.
                LibraryView view = new LibraryView(ViewModel);
                ElementHost host = new ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = view,
                };
                _paletteSet.Add("Library", host);

                // Not awaited, so Show returns while initialization may still be running, and a
                // command acting right after a first open can see state that is not loaded yet.
                ViewModel.InitializeAsync();
            }

            _paletteSet!.Visible = true;
            // Keeps the palette from holding focus after it is shown.
            _paletteSet.KeepFocus = false;

            // Closing and reopening the palette re-checks the session instead of
            // trusting the last in-memory state.
            if (!created)
            {
                ViewModel.RevalidateAsync();
            }
        }

        /// <summary>Opens the palette on the feedback section (Help).</summary>
        public static void ShowFeedback()
        {
            Show();
            // Not awaited; the palette is already visible when the feedback section opens.
            ViewModel.OpenFeedbackAsync();
        }

        /// <summary>Opens the palette on the script library.</summary>
        public static void ShowScripts()
        {
            Show();
            // Scripts open only if the command allows it; otherwise the palette stays on its
            // current section.
            if (ViewModel.ShowScriptsCommand.CanExecute(null))
            {
                ViewModel.ShowScriptsCommand.Execute(null);
            }
        }

        /// <summary>Opens the palette on the Updates section.</summary>
        public static void ShowUpdates()
        {
            Show();
            // Both checks are started without awaiting, so the library check and the application
            // check run at the same time.
            ViewModel.CheckForUpdatesAsync();
            ViewModel.CheckAppUpdateAsync(manual: true);
        }

        public static void Hide()
        {
            // Before the first Show there is nothing to hide; the palette is hidden but kept, so
            // the next Show reuses it and revalidates the session.
            if (_paletteSet is not null)
            {
                _paletteSet.Visible = false;
            }
        }
    }
}
