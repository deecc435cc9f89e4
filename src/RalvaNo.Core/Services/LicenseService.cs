/*
 * Keeps the licence state for a sign-in that uses only a key. The constructor loads the stored key
 * into the shared session. LoginAsync places a trimmed key on that session, proves it with one
 * category-tree call, and saves it to the store only when the call succeeds; RefreshAsync repeats
 * the same call with whatever key the session holds. Every change goes through Set, which replaces
 * the current state and raises StateChanged, so listeners hear about each login, logout and
 * refresh. Licence errors are turned into Advice text, while other errors clear the key at login
 * but keep the user licensed as Offline on refresh.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Real licence sign-in.
    ///
    /// There is no username/password: the only credential is the key. Logging in stores it
    /// in the secure store, then proves it is good by making one authenticated call.
    /// </summary>
    public sealed class LicenseService : ILicenseService
    {
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly ISecureLicenseStore _store;

        /// <summary>
        /// Starts not licensed with status Unknown, and stays that way even when a key was loaded
        /// from the store, until a login or refresh runs.
        /// </summary>
        private LicenseState _current = new LicenseState();

        public LicenseService(ICatalogApiClient api, RalvaNoSession session, ISecureLicenseStore store)
        {
            _api = api;
            _session = session;
            _store = store;

            // Warm the session from the stored key so the app can work offline immediately.
            var cached = _store.Load();
            // A blank stored value leaves the session key untouched.
            if (!string.IsNullOrWhiteSpace(cached))
                _session.LicenseKey = cached;
        }

        public LicenseState Current => _current;

        public event EventHandler<LicenseState>? StateChanged;

        public async Task<LoginResult> LoginAsync(string licenseKey, CancellationToken ct = default)
        {
            // Returns before touching the session, the store or the state, so no StateChanged is
            // raised.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LoginResult
                {
                    Success = false,
                    ErrorCode = "missing_license",
                    Message = "Enter your license key.",
                };
            }

            // Set on the shared session before the call, because the call authenticates with that
            // session; " ABC " is checked and saved as "ABC".
            _session.LicenseKey = licenseKey.Trim();

            try
            {
                // Touch a real endpoint — it is cheap and proves entitlement.
                await _api.GetCategoryTreeAsync(_session, ct).ConfigureAwait(false);
                // Saved only after the call succeeds, so a rejected key never overwrites the
                // stored one.
                _store.Save(_session.LicenseKey);
                Set(new LicenseState
                {
                    IsLicensed = true,
                    Status = LicenseStatus.Active,
                    CheckedAt = DateTimeOffset.UtcNow,
                });
                return new LoginResult { Success = true, State = _current };
            }
            catch (RalvaNoApiException ex) when (ex.IsLicenseProblem)
            {
                // The rejected key is taken off the shared session so later calls do not go out
                // with it.
                _session.LicenseKey = "";
                var advice = LicenseMessages.Describe(ex.Code, ex.Message);
                // Joins the two texts with a space, for example "This licence has expired. Renew
                // it to carry on. …".
                var message = string.IsNullOrEmpty(advice.WhatToDo) ? advice.Headline : advice.Headline + " " + advice.WhatToDo;
                Set(new LicenseState
                {
                    IsLicensed = false,
                    Status = advice.Status,
                    Message = message,
                    CheckedAt = DateTimeOffset.UtcNow,
                });
                return new LoginResult { Success = false, ErrorCode = ex.Code, Message = message, State = _current };
            }
            catch (Exception ex)
            {
                // Any non-licence failure is reported with code "unreachable" and the exception's
                // own message, with CheckedAt left unset.
                _session.LicenseKey = "";
                Set(new LicenseState { IsLicensed = false, Status = LicenseStatus.Unknown, Message = ex.Message });
                return new LoginResult
                {
                    Success = false,
                    ErrorCode = "unreachable",
                    Message = ex.Message,
                    State = _current,
                };
            }
        }

        /// <summary>
        /// Listeners see IsLicensed false with status Unknown, the same state as a fresh start with
        /// no key.
        /// </summary>
        public Task LogoutAsync(CancellationToken ct = default)
        {
            _store.Clear();
            _session.LicenseKey = "";
            Set(new LicenseState { IsLicensed = false, Status = LicenseStatus.Unknown });
            return Task.CompletedTask;
        }

        public async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
        {
            // With no key held, no call is made and the state is reset to not licensed.
            if (!_session.HasLicense)
            {
                Set(new LicenseState { IsLicensed = false, Status = LicenseStatus.Unknown });
                return _current;
            }

            try
            {
                await _api.GetCategoryTreeAsync(_session, ct).ConfigureAwait(false);
                Set(new LicenseState
                {
                    IsLicensed = true,
                    Status = LicenseStatus.Active,
                    CheckedAt = DateTimeOffset.UtcNow,
                });
            }
            catch (RalvaNoApiException ex) when (ex.IsLicenseProblem)
            {
                // Unlike at login, the key stays on the session and in the store after a licence
                // rejection.
                var advice = LicenseMessages.Describe(ex.Code, ex.Message);
                Set(new LicenseState
                {
                    IsLicensed = false,
                    Status = advice.Status,
                    Message = string.IsNullOrEmpty(advice.WhatToDo) ? advice.Headline : advice.Headline + " " + advice.WhatToDo,
                    CheckedAt = DateTimeOffset.UtcNow,
                });
            }
            catch
            {
                // Transient/offline: stay usable and keep the last check time.
                Set(new LicenseState
                {
                    IsLicensed = true,
                    Status = LicenseStatus.Offline,
                    Message = "Working offline.",
                    CheckedAt = _current.CheckedAt,
                });
            }
            return _current;
        }

        public Task<Branding> GetBrandingAsync(CancellationToken ct = default)
            => _api.GetBrandingAsync(ct);

        /// <summary>
        /// Every call raises StateChanged, even when the new state matches the old one, and
        /// handlers run synchronously before the calling method returns.
        /// </summary>
        private void Set(LicenseState state)
        {
            _current = state;
            StateChanged?.Invoke(this, state);
        }
    }
}
