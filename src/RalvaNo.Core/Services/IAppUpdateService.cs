using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The add-in's self-update: checks the manifest, downloads the installer, and starts it
    /// when the host closes.
    /// </summary>
    public interface IAppUpdateService
    {
        string CurrentVersion { get; }
        AppUpdateStatus Status { get; }
        bool AutoInstall { get; set; }
        string UpdatedFrom { get; }
        void AcknowledgeUpdated();
        Task<AppUpdateStatus> CheckAsync(bool force = false, CancellationToken ct = default);
        Task<AppUpdateStatus> DownloadAsync(IProgress<double> progress = null, CancellationToken ct = default);
        bool LaunchPendingInstaller();
    }

    /// <summary>
    /// Unknown comes first, so a new <see cref="AppUpdateStatus"/> means "never checked".
    /// </summary>
    public enum AppUpdatePhase
    {
        Unknown,
        UpToDate,
        Available,
        Downloading,
        Ready,
        Disabled,
    }

    /// <summary>
    /// One published build, as the updates server describes it.
    /// </summary>
    public sealed class AppRelease
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public IReadOnlyList<string> Notes { get; set; } = new List<string>();
        /// <summary>
        /// Kept as the server's text; nothing here parses it as a date.
        /// </summary>
        public string Released { get; set; }         // display only
        /// <summary>
        /// Shown as a link beside Notes; it may be null.
        /// </summary>
        public string NotesUrl { get; set; }
        /// <summary>
        /// The server may force an update through its own rules. A version comparison can
        /// only ever suggest, never mandate.
        /// </summary>
        public bool Mandatory { get; set; }
    }

    public sealed class AppUpdateStatus
    {
        public AppUpdatePhase Phase { get; set; }
        /// <summary>
        /// Null in phases that have no release attached, such as Disabled.
        /// </summary>
        public AppRelease Release { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The installer has been running for a while with no movement.
        /// </summary>
        public bool InstallStalled { get; set; }
    }
}
