using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Registers the machine and keeps a live session open while licensed.
    ///
    /// Runs off the UI thread and never throws into it — an unreachable server only means
    /// the computer is not counted. <see cref="StartAsync"/> is safe to call more than once;
    /// it only opens a session when none is open.
    /// </summary>
    public sealed class DeviceSessionService : IDeviceSessionService, IUsageTrackingService, IDisposable
    {
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly ILicenseService _license;
        private readonly string _label;
        private readonly string _os;
        /// <summary>
        /// Serialises start, stop and heartbeats so session id and binding state are only changed
        /// by one caller at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private Timer? _heartbeat;
        private string? _sessionId;
        /// <summary>
        /// Once true, later starts skip the seat activation call until the licence changes.
        /// </summary>
        private bool _bound;
        private bool _disposed;
        /// <summary>The stop a sign-out started; a later start waits for it.</summary>
        private Task _stopping = Task.CompletedTask;

        public DeviceSessionService(ICatalogApiClient api, RalvaNoSession session,
            ILicenseService license, string label, string os)
        {
            _api = api;
            _session = session;
            _license = license;
            _label = label;
            _os = os;
            // Subscribed here and removed in Dispose; the license service would otherwise keep
            // this instance alive.
            _license.StateChanged += OnLicenseStateChanged;
        }

        public DeviceActivation? Activation { get; private set; }

        public string? ActivationError { get; private set; }

        public async Task StartAsync(CancellationToken ct = default)
        {
            // Checked before waiting so a disposed gate is not awaited.
            if (_disposed || !_session.HasLicense) return;
            await _stopping.ConfigureAwait(false);
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Binding failures are recorded in ActivationError, not thrown, so a session is
                // still attempted after one.
                await BindDeviceAsync(ct).ConfigureAwait(false);
                await OpenSessionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Tracking is advisory and must never take the app down with it.
            }
            finally { _gate.Release(); }
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                StopHeartbeat();
                var id = _sessionId;
                _sessionId = null;
                // The local id is cleared even when the end call is skipped or fails, so the next
                // start opens a new session.
                if (id == null || !_session.HasLicense) return;
                await _api.EndUsageSessionAsync(_session, id, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally { _gate.Release(); }
        }

        private async Task BindDeviceAsync(CancellationToken ct)
        {
            if (_bound) return;
            try
            {
                Activation = await _api.ActivateDeviceAsync(_session, _label, _os, ct).ConfigureAwait(false);
                ActivationError = null;
                _bound = true;
            }
            catch (RalvaNoApiException ex)
            {
                // The server's code is kept so the UI can explain it through LicenseMessages.
                ActivationError = ex.Code;
            }
            catch (Exception)
            {
                ActivationError = "unreachable";
            }
        }

        private async Task OpenSessionAsync(CancellationToken ct)
        {
            if (_sessionId != null) return;
            try
            {
                var info = await _api.StartUsageSessionAsync(_session, ct).ConfigureAwait(false);
                // An empty id means no session to track; no timer is started and a later start
                // will try again.
                if (string.IsNullOrEmpty(info.SessionId)) return;
                _sessionId = info.SessionId;
                // The server's interval is floored at 60 seconds, so 30 becomes 60 and 0 or a
                // negative value cannot spin the timer.
                var interval = TimeSpan.FromSeconds(Math.Max(60, info.HeartbeatIntervalSeconds));
                // Drops any earlier timer so two heartbeats never run at once.
                StopHeartbeat();
                _heartbeat = new Timer(_ => Beat(), null, interval, interval);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Timer callbacks are synchronous; the discarded task keeps the timer thread from
        /// blocking.
        /// </summary>
        private void Beat() => _ = BeatAsync();   // fire and forget — failures are swallowed there

        private async Task BeatAsync()
        {
            if (_disposed || !_session.HasLicense) return;
            // A zero timeout skips this beat rather than queueing behind a start or stop.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;   // a sign-in is already talking
            try
            {
                var id = _sessionId;
                if (id == null)
                {
                    // No session is open (the server was unreachable, or it closed ours) — retry
                    // rather than leaving the computer uncounted for good.
                    await BindDeviceAsync(CancellationToken.None).ConfigureAwait(false);
                    await OpenSessionAsync(CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                // CancellationToken.None because a timer beat has no caller to cancel it.
                await _api.HeartbeatUsageSessionAsync(_session, id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (RalvaNoApiException ex)
                when (ex.Code == "session_not_found" || ex.Code == "forbidden")
            {
                // The server closed it. Drop it and open a fresh one on the next beat.
                _sessionId = null;
            }
            catch (Exception)
            {
            }
            finally { _gate.Release(); }
        }

        private void OnLicenseStateChanged(object? sender, LicenseState state)
        {
            if (_disposed) return;
            if (state.IsLicensed)
            {
                // Fire and forget, and StartAsync swallows its own failures, so the licence event
                // raiser is never blocked.
                _ = StartAsync();
            }
            else
            {
                // A different account may be signing in next; the seat check needs to run again.
                _bound = false;
                // Runs without awaiting; a StartAsync from a quick re-sign-in waits for it, so it
                // never finds the old session.
                _stopping = StopAsync();
            }
        }

        private void StopHeartbeat()
        {
            _heartbeat?.Dispose();
            _heartbeat = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _license.StateChanged -= OnLicenseStateChanged;
            StopHeartbeat();
            // Disposed only when free: a beat or start still holding the gate releases it later,
            // and a disposed gate's Release would throw.
            if (_gate.Wait(0)) _gate.Dispose();
        }
    }
}
