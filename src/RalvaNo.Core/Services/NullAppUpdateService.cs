using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Used when no update server is configured (development builds, or a release shipped
    /// without one). Every call is a no-op that reports <see cref="AppUpdatePhase.Disabled"/>,
    /// so the UI hides the update affordances entirely.
    /// </summary>
    public sealed class NullAppUpdateService : IAppUpdateService
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller.
        /// </summary>
        public static readonly NullAppUpdateService Instance = new NullAppUpdateService();

        /// <summary>
        /// The same status object is returned from every call, so callers must not change it.
        /// </summary>
        private static readonly AppUpdateStatus Off =
            new AppUpdateStatus { Phase = AppUpdatePhase.Disabled };

        /// <summary>
        /// Still reports the real running version, so an About screen works without an update
        /// server.
        /// </summary>
        public string CurrentVersion => AppVersionInfo.Current;
        public AppUpdateStatus Status => Off;
        /// <summary>
        /// Setting is ignored; reading always gives false.
        /// </summary>
        public bool AutoInstall { get => false; set { } }
        public string UpdatedFrom => null;
        public void AcknowledgeUpdated() { }
        public Task<AppUpdateStatus> CheckAsync(bool force = false, CancellationToken ct = default)
            => Task.FromResult(Off);
        /// <summary>
        /// Progress is never reported, since nothing is downloaded.
        /// </summary>
        public Task<AppUpdateStatus> DownloadAsync(System.IProgress<double> progress = null,
            CancellationToken ct = default) => Task.FromResult(Off);
        public bool LaunchPendingInstaller() => false;
    }
}
