using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Signs in with a licence key, keeps the licence state, and tells listeners when it changes.
    /// </summary>
    public interface ILicenseService
    {
        LicenseState Current { get; }
        event EventHandler<LicenseState>? StateChanged;
        Task<LoginResult> LoginAsync(string licenseKey, CancellationToken ct = default);
        Task LogoutAsync(CancellationToken ct = default);
        Task<LicenseState> RefreshAsync(CancellationToken ct = default);
    }

    public enum LicenseStatus
    {
        Unknown,
        Active,
        Offline,
        Invalid,
        Expired,
        PastDue,
        Blocked,
        SeatLimit,
        NotEntitled,
    }

    /// <summary>
    /// Whether the user is signed in, and which licence applies.
    /// </summary>
    public sealed class LicenseState
    {
        /// <summary>
        /// Can be true while offline, when the last check is trusted without reaching the server.
        /// </summary>
        public bool IsLicensed { get; set; }
        public LicenseStatus Status { get; set; }
        public string? Plan { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Null when the state was never checked against the server, such as after logout.
        /// </summary>
        public DateTimeOffset? CheckedAt { get; set; }
    }

    public sealed class LoginResult
    {
        public bool Success { get; set; }
        public string? ErrorCode { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Never null, so callers can read State even on failure.
        /// </summary>
        public LicenseState State { get; set; } = new LicenseState();
    }
}
