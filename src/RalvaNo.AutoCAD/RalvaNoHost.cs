using System;
using System.IO;
using RalvaNo.ApiClient;
using RalvaNo.Cache;
using RalvaNo.Core;
using RalvaNo.Core.Services;
using RalvaNo.Security;

namespace RalvaNo.AutoCAD
{
    /// <summary>
    /// The plug-in's composition root: every service, created once from the configuration on
    /// first use and shared by the commands and the palette.
    /// </summary>
    public static class RalvaNoHost
    {
        private static readonly Lazy<RalvaNoServices> LazyServices = new Lazy<RalvaNoServices>(Create);

        public static RalvaNoServices Services => LazyServices.Value;

        /// <summary>The palette's AppUpdate, so RALVANOVERSION and the palette share one update state.</summary>
        public static IAppUpdateService Updater => Services.AppUpdate;

        private static RalvaNoServices Create()
        {
            RalvaNoSession session = new RalvaNoSession
            {
                DeviceFingerprint = DeviceIdentity.GetFingerprint(),
                AppVersion = AppVersionInfo.Current,
            };
            CatalogApiClient api = new CatalogApiClient(Config.LoadOptions());
            CachePaths paths = new CachePaths();
            FileSystemCacheService cache = new FileSystemCacheService(paths);
            LicenseService license = new LicenseService(api, session, new DpapiLicenseStore());
            // One instance keeps the seat and the usage session, so it is also the usage tracker.
            DeviceSessionService deviceSession = new DeviceSessionService(api, session, license,
                Environment.MachineName, Environment.OSVersion.VersionString);

            string pluginFolder = Path.GetDirectoryName(typeof(RalvaNoHost).Assembly.Location) ?? ".";
            string scriptCache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvaNo", "scripts");
            CloudScriptToolService scripts = new CloudScriptToolService(api, session,
                new BundledScriptToolService(Path.Combine(pluginFolder, "Scripts")), scriptCache);

            return new RalvaNoServices(
                license, new CategoryService(api, session, cache), new AssetService(api, session),
                new JsonFavoritesService(paths), new JsonRecentAssetsService(paths),
                new CloudDownloadService(api, session, cache), deviceSession, new AutoCadPlatformAdapter(),
                new FeedbackService(api, session), new LibraryUpdateService(api, session, cache),
                new WikiService(api, session), scripts, deviceSession)
            {
                AppUpdate = new AppUpdateService(Config.LoadUpdateOptions()),
            };
        }
    }
}
