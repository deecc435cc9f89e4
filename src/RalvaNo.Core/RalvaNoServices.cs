/*
 * Gathers the core services into one holder that the rest of the plugin can be given. The
 * constructor stores the thirteen required services as read-only properties. The app-update
 * service is the one optional member: it can be set after construction and defaults to an inactive
 * implementation.
 */
using RalvaNo.Core.Services;
using RalvaNo.Core.Platform;

namespace RalvaNo.Core
{
    public sealed class RalvaNoServices
    {
        /// <summary>
        /// Stores each argument as given, with no null checks, so a missing service shows up only
        /// later, as a null property.
        /// </summary>
        public RalvaNoServices(
            ILicenseService license, ICategoryService categories, IAssetService assets,
            IFavoritesService favorites, IRecentAssetsService recent, ICloudDownloadService downloads,
            IUsageTrackingService usage, ICadPlatformAdapter platform, IFeedbackService feedback,
            ILibraryUpdateService updates, IWikiService wiki, IScriptToolService scripts,
            IDeviceSessionService deviceSession)
        {
            DeviceSession = deviceSession;
            License = license; Categories = categories; Assets = assets;
            Favorites = favorites; Recent = recent; Downloads = downloads;
            Usage = usage; Platform = platform; Feedback = feedback; Updates = updates;
            Wiki = wiki; Scripts = scripts;
        }

        public ILicenseService License { get; }
        public ICategoryService Categories { get; }
        public IAssetService Assets { get; }
        public IFavoritesService Favorites { get; }
        public IRecentAssetsService Recent { get; }
        public ICloudDownloadService Downloads { get; }
        public IUsageTrackingService Usage { get; }
        public ICadPlatformAdapter Platform { get; }
        public IFeedbackService Feedback { get; }
        public ILibraryUpdateService Updates { get; }
        public IWikiService Wiki { get; }
        public IScriptToolService Scripts { get; }
        public IDeviceSessionService DeviceSession { get; }

        /// <summary>Inactive unless set, so existing composition-root callers keep working
        /// unchanged.</summary>
        public IAppUpdateService AppUpdate { get; set; } = NullAppUpdateService.Instance;
    }
}
