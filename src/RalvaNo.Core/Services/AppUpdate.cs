/*
 * Checks a remote JSON manifest for a newer build of the plugin, downloads and hash-verifies its
 * installer, and later starts that installer when no other host process is running. AppVersionInfo
 * normalizes version strings so that every comparison goes through one strictly-newer rule, and
 * AppUpdateOptions supplies endpoints, paths and launch hooks. AppUpdateService keeps an in-memory
 * status and a persisted state file. CheckAsync sets the status from the manifest, DownloadAsync
 * turns Available into Ready and records a pending install, and LaunchPendingInstaller consumes
 * that pending record. Status and state changes happen under one lock, so background work and UI
 * reads can overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Where the app is, for display and comparisons. Computed once, never per use: reading the
    /// assembly metadata tolerates failure (no installed metadata in odd hosts), and the rest of
    /// the code must be able to rely on the value without catching.
    /// </summary>
    public static class AppVersionInfo
    {
        /// <summary>
        /// Lazy defers the metadata read to the first use of Current and caches the result; its
        /// default thread-safe mode gives concurrent first readers the same value.
        /// </summary>
        private static readonly Lazy<string> CurrentLazy = new Lazy<string>(ReadCurrent);

        /// <summary>"2.5.1", as ralvano-plugin.json and the installer say. Never throws and
        /// never empty: metadata anomalies in an unusual host must not break the panel.</summary>
        public static string Current { get { return CurrentLazy.Value; } }

        /// <summary>The version as the plugin shows it, prefixed like the previous labels.</summary>
        public static string Display { get { return "Beta v" + Current; } }

        /// <summary>
        /// Prefers the informational version when it cleans to a parseable dotted version, and
        /// returns that cleaned text as is. Otherwise it builds major.minor.build from the file
        /// version, where TryParse has already turned a missing build into 0. A reflection failure,
        /// or neither attribute being usable, gives 0.0.0.
        /// </summary>
        private static string ReadCurrent()
        {
            try
            {
                Assembly a = typeof(AppVersionInfo).Assembly;
                string info = Clean(a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion);
                if (info.Length > 0 && TryParse(info, out _)) return info;

                Version file;
                if (TryParse(a.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out file))
                    return file.Major + "." + file.Minor + "." + Math.Max(0, file.Build);
            }
            catch { }
            return "0.0.0";
        }

        /// <summary>30.1.16-plugin+deadbeef -> 30.1.16; "v2.5" -> 2.5 (exactly the shape the
        /// manifest uses). Never throws.</summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            // Cuts at the first +, - or space that follows a digit; a separator at the start or
            // after a non-digit is skipped together with everything before it. For example, "beta
            // 2.5" finds the space after "a", so the loop keeps 2.5, while "1.4-rc1" cuts at the
            // dash to give 1.4.
            int cut = s.IndexOfAny(new[] { '+', '-', ' ' });
            while (cut == 0 || (cut > 0 && !char.IsDigit(s[cut - 1])))
            {
                s = s.Substring(cut + 1).TrimStart();
                cut = s.IndexOfAny(new[] { '+', '-', ' ' });
            }
            if (cut > 0) s = s.Substring(0, cut);
            // The leading v or V is removed only after the cut, so "v2.5-rc" becomes 2.5.
            return s.TrimStart('v', 'V').Trim();
        }

        public static bool TryParse(string raw, out Version version)
        {
            // The out value is 0.0 on every failure path, so it is never null.
            version = new Version(0, 0);
            string s = Clean(raw);
            if (s.Length == 0 || s.IndexOf('.') < 0) return false; // "v2" is not a release
            Version parsed;
            if (!Version.TryParse(s, out parsed) || parsed == null) return false;
            // Version reports a missing build or revision as -1. Clamping both to 0 makes 1.2 and
            // 1.2.0 compare equal, so IsNewer does not treat one as an update of the other.
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            return true;
        }

        /// <summary>Strictly newer: a later crawl of the same release must not look like an
        /// update.</summary>
        public static bool IsNewer(string candidate, string current)
        {
            Version a;
            if (!TryParse(candidate, out a)) return false;
            Version b;
            // An unparseable candidate is never newer, while an unparseable current version is
            // older than any valid candidate. For example, candidate 1.3 against an unreadable
            // current version returns true, but candidate "1" returns false because it has no dot.
            return !TryParse(current, out b) || a > b;
        }
    }

    /// <summary>Settings of the self-update.</summary>
    public sealed class AppUpdateOptions
    {
        /// <summary>
        /// Default manifest location; ParseManifest accepts installer hosts by comparing them with
        /// the host of the manifest URL in use.
        /// </summary>
        public const string DefaultManifestUrl = "https://beta.ralvano.example/update.json";

        public bool Enabled { get; set; } = true;
        public string ManifestUrl { get; set; } = DefaultManifestUrl;
        /// <summary>Manifest product key; must be the one the build was stamped with.</summary>
        public string Product { get; set; } = "acad";
        /// <summary>What is running NOW. Updates are only ever offered while this is older, so a
        /// stamping mismatch simply disables the feature instead of looping.</summary>
        public string CurrentVersion { get; set; } = AppVersionInfo.Current;
        /// <summary>
        /// Holds state.json, downloaded installers and install logs; the directory is created on
        /// demand before each write.
        /// </summary>
        public string UpdatesDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvaNo", "updates");
        /// <summary>
        /// Minimum gap between non-forced manifest checks once a check has succeeded.
        /// </summary>
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(6);
        /// <summary>The running AutoCAD. Other hosts keep the loaded ApplicationPlugin module
        /// file open, so the installer would close them mid-session.</summary>
        public int HostProcessId { get; set; } = Process.GetCurrentProcess().Id;
        /// <summary>No /FORCECLOSEAPPLICATIONS: the current installer leaves a running host
        /// untouched. Kept on the command line anyway in case an old installer is ever served;
        /// HostProcessId is the guard that really protects other running hosts.</summary>
        public string InstallerArguments { get; set; } = "/SILENT /NORESTART /UPDATE=1";
        /// <summary>Starts the installer (file, arguments); the default starts a process.</summary>
        public Func<string, string, bool> Launcher { get; set; }
        /// <summary>
        /// Given the host process id, reports whether another host is running. When null, the
        /// service scans for processes named acad and acadlt instead. A true result postpones the
        /// launch.
        /// </summary>
        public Func<int, bool> OtherHostsRunning { get; set; }
    }

    public sealed class AppUpdateService : IAppUpdateService
    {
        private readonly AppUpdateOptions _options;
        /// <summary>
        /// One client serves both the manifest and installer requests, with a 10 minute timeout;
        /// the manifest fetch adds its own much shorter limit.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _stateFile;

        /// <summary>Guards status and state: the workers and the session reads share the
        /// service across threads.</summary>
        private readonly object _gate = new object();
        private AppUpdateStatus _status = new AppUpdateStatus();
        /// <summary>
        /// Time of the last successful manifest fetch. Failures leave it unchanged.
        /// </summary>
        private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;
        /// <summary>
        /// Persisted state loaded from state.json; it is changed only while holding _gate and saved
        /// after each change.
        /// </summary>
        private State _state;
        /// <summary>
        /// Set by ReconcileWithRunningVersion when the running version is newer than the one last
        /// recorded; cleared by AcknowledgeUpdated.
        /// </summary>
        private string _updatedFrom;

        /// <summary>How often one pending installer is started before it counts as
        /// stalled.</summary>
        public const int MaxInstallAttempts = 2;

        /// <summary>
        /// State is loaded first because ReconcileWithRunningVersion compares it with the running
        /// version. Reconciliation runs even when updates are disabled, so the post-update note and
        /// stale pending files are still handled. A supplied handler lets requests be served
        /// without a network.
        /// </summary>
        public AppUpdateService(AppUpdateOptions options = null, HttpMessageHandler handler = null)
        {
            _options = options ?? new AppUpdateOptions();
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            _http.Timeout = TimeSpan.FromMinutes(10);
            _stateFile = Path.Combine(_options.UpdatesDirectory, "state.json");
            _state = LoadState();
            if (!_options.Enabled) _status = new AppUpdateStatus { Phase = AppUpdatePhase.Disabled };
            ReconcileWithRunningVersion();
        }

        /// <summary>The version this build is stamped with.</summary>
        public string CurrentVersion { get { return _options.CurrentVersion; } }
        /// <summary>
        /// Every change assigns a new AppUpdateStatus rather than editing the old one, so a
        /// reference a caller holds does not change underneath it.
        /// </summary>
        public AppUpdateStatus Status { get { lock (_gate) { return _status; } } }
        /// <summary>The previous version, for the one-time note after an update; null when
        /// there is nothing to announce.</summary>
        public string UpdatedFrom { get { return _updatedFrom; } }
        public bool AutoInstall
        {
            get { lock (_gate) { return _state.AutoInstall; } }
            set
            {
                lock (_gate) { _state.AutoInstall = value; SaveState(); }
            }
        }

        public void AcknowledgeUpdated() { _updatedFrom = null; }

        /// <summary>Fetches the manifest unless the last check is still fresh (manual checks pass
        /// force=true), only ever from ManifestUrl.</summary>
        public async Task<AppUpdateStatus> CheckAsync(bool force = false, CancellationToken ct = default(CancellationToken))
        {
            if (!_options.Enabled) return Status;
            lock (_gate)
            {
                // A running download owns the status; evaluating a manifest now would overwrite
                // its Downloading phase.
                if (_status.Phase == AppUpdatePhase.Downloading) return _status;
                // Unknown means no check has succeeded since start or since a failed check, so the
                // check always proceeds. Otherwise a result younger than CheckInterval is returned
                // again.
                if (!force && _status.Phase != AppUpdatePhase.Unknown
                    && DateTimeOffset.UtcNow - _lastCheck < _options.CheckInterval)
                    return _status;
            }
            AppRelease release;
            try { release = await FetchReleaseAsync(ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                lock (_gate)
                {
                    // A download started meanwhile keeps its status.
                    if (_status.Phase == AppUpdatePhase.Downloading) return _status;
                    // A failed check keeps a known Ready or Available phase and its release, so
                    // the user can still download or install it. Any other phase falls back to
                    // Unknown, with a short reason in the message.
                    _status = new AppUpdateStatus
                    {
                        Phase = _status.Phase == AppUpdatePhase.Ready || _status.Phase == AppUpdatePhase.Available
                            ? _status.Phase : AppUpdatePhase.Unknown,
                        Release = _status.Release,
                        InstallStalled = _status.InstallStalled,
                        Message = "Could not check for updates: " + Short(ex)
                    };
                    return _status;
                }
            }
            lock (_gate)
            {
                _lastCheck = DateTimeOffset.UtcNow;
                // Checked again because a download may have started while the fetch was awaited
                // outside the lock.
                if (_status.Phase == AppUpdatePhase.Downloading) return _status;
                _status = Evaluate(release);
                return _status;
            }
        }

        /// <summary>
        /// Runs under _gate. A missing release, or one that is not strictly newer, gives UpToDate.
        /// Otherwise the phase is Ready only when the pending install matches this release by
        /// version and hash and its file still exists; a pending record failing any of these is
        /// dropped along with its file. InstallStalled marks a ready installer that has already
        /// been started MaxInstallAttempts times.
        /// </summary>
        private AppUpdateStatus Evaluate(AppRelease release)
        {
            if (release == null || !AppVersionInfo.IsNewer(release.Version, _options.CurrentVersion))
                return new AppUpdateStatus { Phase = AppUpdatePhase.UpToDate, Message = "You have the latest version." };

            PendingInstall pending = _state.Pending;
            bool have = pending != null && string.Equals(pending.Version, release.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pending.Sha256, release.Sha256, StringComparison.OrdinalIgnoreCase)
                && File.Exists(pending.File);
            if (pending != null && !have) DropPending();

            return new AppUpdateStatus
            {
                Phase = have ? AppUpdatePhase.Ready : AppUpdatePhase.Available,
                Release = release,
                InstallStalled = have && pending.Attempts >= MaxInstallAttempts
            };
        }

        private async Task<AppRelease> FetchReleaseAsync(CancellationToken ct)
        {
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Caps the manifest request at 20 seconds while still honoring the caller's token,
                // far below the client's 10 minute timeout.
                limit.CancelAfter(TimeSpan.FromSeconds(20));
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, _options.ManifestUrl))
                {
                    // A stale manifest is a stable wrong answer; every request says so explicitly.
                    req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    req.Headers.TryAddWithoutValidation("User-Agent", "RalvaNo-Updater/" + _options.CurrentVersion);
                    using (HttpResponseMessage res = await _http.SendAsync(req, limit.Token).ConfigureAwait(false))
                    {
                        // A non-success status throws HttpRequestException, which CheckAsync turns
                        // into a message through Short.
                        res.EnsureSuccessStatusCode();
                        return ParseManifest(await res.Content.ReadAsStringAsync().ConfigureAwait(false),
                            _options.Product, _options.CurrentVersion, _options.ManifestUrl);
                    }
                }
            }
        }

        /// <summary>update.json: {"products":{"acad":{"version":"2.5.1",
        /// "url":"https://beta.ralvano.example/ralvano-beta-v2.5.1.exe","sha256":"64 hex","size":N}}}.
        /// Returns null when the product has no usable release, including entries that could
        /// redirect an installer download; throws on malformed manifests.</summary>
        public static AppRelease ParseManifest(string json, string product, string currentVersion,
            string manifestUrl)
        {
            JsonDocument doc;
            // JSON syntax errors become FormatException, the same type thrown for a manifest
            // without a product list.
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException) { throw new FormatException("the update manifest is not valid JSON"); }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                JsonElement products;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("products", out products)
                    || products.ValueKind != JsonValueKind.Object) throw new FormatException("the update manifest has no product list");
                JsonElement entry;
                // A missing product is not an error: the null result makes Evaluate report
                // UpToDate.
                if (!products.TryGetProperty(product, out entry) || entry.ValueKind != JsonValueKind.Object) return null;

                string version = Str(entry, "version");
                string url = Str(entry, "url");
                // Lowercased before IsSha256, which accepts only lowercase hex, so an uppercase
                // hash in the manifest still passes.
                string hash = (Str(entry, "sha256") ?? "").Trim().ToLowerInvariant();
                Version parsed;
                if (!AppVersionInfo.TryParse(version, out parsed)) return null;
                // The hash guards corruption, never a server compromise: a manifest written by
                // whoever controls the host carries a hash for any file it likes. The URL has to
                // be closed instead.
                if (!IsSha256(hash) || !IsAllowedInstallerUrl(url, manifestUrl)) return null;

                List<string> notes = new List<string>();
                JsonElement jsonNotes;
                if (entry.TryGetProperty("notes", out jsonNotes) && jsonNotes.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement note in jsonNotes.EnumerateArray())
                        if (note.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(note.GetString()))
                            notes.Add(note.GetString().Trim());

                // Mandatory is true only when min_supported parses and is strictly newer than the
                // running version; for example, a minimum of 2.0 with 1.9 running is mandatory.
                string min = Str(entry, "min_supported");
                // Size falls back to 0 when it is absent or not an integer, which DownloadAsync
                // treats as an unknown total. notes_url is kept only when it is an absolute https
                // URL.
                return new AppRelease
                {
                    Version = AppVersionInfo.Clean(version),
                    Url = url,
                    Sha256 = hash,
                    Size = entry.TryGetProperty("size", out JsonElement size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out long bytes)
                        ? bytes : 0,
                    Released = Str(entry, "released"),
                    Notes = notes,
                    NotesUrl = IsHttps(Str(entry, "notes_url")) ? Str(entry, "notes_url") : null,
                    Mandatory = AppVersionInfo.TryParse(min, out parsed) && AppVersionInfo.IsNewer(min, currentVersion)
                };
            }
        }

        /// <summary>The installer must come over HTTPS from the update host or the product's own
        /// domain. Plain HTTP is allowed only when both the installer and the manifest are on
        /// loopback (the existing dev loop); anything else is refused.</summary>
        public static bool IsAllowedInstallerUrl(string url, string manifestUrl)
        {
            Uri file, service;
            if (!Uri.TryCreate(url, UriKind.Absolute, out file)
                || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out service)) return false;
            // Plain http is accepted only when both ends are on loopback, such as one local server
            // serving both files; an http installer next to an https manifest is refused.
            if (file.Scheme == Uri.UriSchemeHttp)
                return service.IsLoopback && file.IsLoopback;
            if (file.Scheme != Uri.UriSchemeHttps) return false;
            // The host is compared case-insensitively with the manifest host, the product domain
            // and that domain's subdomains. Any other https host is refused, as are schemes other
            // than http and https.
            string host = file.Host.ToLowerInvariant();
            return host == service.Host.ToLowerInvariant() || host == "ralvano.example"
                || host.EndsWith(".ralvano.example", StringComparison.Ordinal);
        }

        /// <summary>Downloads the installer described by <see cref="Status"/>'s Release into the
        /// updates directory, verifying the manifest SHA-256. Nothing is installed here:
        /// LaunchPendingInstaller starts the pending file.</summary>
        public async Task<AppUpdateStatus> DownloadAsync(IProgress<double> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            AppRelease release;
            // Claims the download under the lock. Switching to Downloading here makes concurrent
            // DownloadAsync and CheckAsync calls return early instead of racing. Nothing starts
            // without a known release, and a Ready installer is not fetched again.
            lock (_gate)
            {
                if (!_options.Enabled || _status.Release == null) return _status;
                if (_status.Phase == AppUpdatePhase.Ready || _status.Phase == AppUpdatePhase.Downloading)
                    return _status;
                release = _status.Release;
                _status = new AppUpdateStatus { Phase = AppUpdatePhase.Downloading, Release = release };
            }

            // The file name includes the release version. The .part file keeps a partial download
            // away from the final name.
            string target = Path.Combine(_options.UpdatesDirectory, "CADBlockStudio-Update-" + release.Version + ".exe");
            string temp = target + ".part";
            try
            {
                Directory.CreateDirectory(_options.UpdatesDirectory);
                string actual;
                // A file already at the target with a matching hash is reused without network
                // traffic, for example after state.json was lost.
                if (File.Exists(target) && string.Equals(HashFile(target), release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    actual = release.Sha256;
                }
                else
                {
                    using (HttpResponseMessage res = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        res.EnsureSuccessStatusCode();
                        // The progress total prefers Content-Length and falls back to the manifest
                        // size; when both are 0, no progress is reported.
                        long total = res.Content.Headers.ContentLength ?? release.Size;
                        using (Stream input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            byte[] buffer = new byte[81920];
                            long done = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                                // Hashing each block as it is written avoids reading the file a
                                // second time; TransformFinalBlock with zero bytes then completes
                                // the digest.
                                sha256.TransformBlock(buffer, 0, read, null, 0);
                                done += read;
                                if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
                            }
                            sha256.TransformFinalBlock(buffer, 0, 0);
                            actual = Hex(sha256.Hash);
                        }
                    }

                    if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(temp);
                        return Fail(release, "The download did not match the published update and was discarded. Please try again.");
                    }
                    // The old target is deleted first because File.Move does not overwrite an
                    // existing file.
                    TryDelete(target);
                    File.Move(temp, target);
                }
                lock (_gate)
                {
                    // The pending record starts at zero attempts and is saved at once, so it
                    // survives a restart and LaunchPendingInstaller can find it.
                    _state.Pending = new PendingInstall { Version = release.Version, File = target, Sha256 = actual, Attempts = 0 };
                    SaveState();
                    _status = new AppUpdateStatus { Phase = AppUpdatePhase.Ready, Release = release };
                    return _status;
                }
            }
            catch (OperationCanceledException)
            {
                // The failure paths delete the partial file and, through Fail, return to Available
                // with the same release so the download can be retried.
                TryDelete(temp);
                return Fail(release, "The download was cancelled.");
            }
            catch (Exception ex)
            {
                TryDelete(temp);
                return Fail(release, "The update could not be downloaded: " + Short(ex));
            }
        }

        private AppUpdateStatus Fail(AppRelease release, string message)
        {
            lock (_gate) { _status = new AppUpdateStatus { Phase = AppUpdatePhase.Available, Release = release, Message = message }; return _status; }
        }

        /// <summary>Starts the verified pending installer when no other AutoCAD host is running.
        /// Returns true only when a launch was requested.</summary>
        public bool LaunchPendingInstaller()
        {
            try
            {
                PendingInstall pending;
                lock (_gate) { pending = _state.Pending; }
                if (!_options.Enabled || pending == null) return false;
                // A pending version that is not newer than the running one is of no use to this
                // build, so its record and file are dropped.
                if (!AppVersionInfo.IsNewer(pending.Version, _options.CurrentVersion)) { DropPending(); return false; }
                // Once proven bad, stop disrupting users.
                if (pending.Attempts >= MaxInstallAttempts) return false;
                if (!File.Exists(pending.File)) { DropPending(); return false; }

                Func<int, bool> otherHosts = _options.OtherHostsRunning ?? OtherHostRunning;
                // A running host postpones the launch without counting an attempt; the pending
                // record stays for a later call.
                if (otherHosts(_options.HostProcessId)) return false;

                // The file is hashed again right before launch, since it has been on disk since
                // the download; a mismatch discards it.
                if (!string.Equals(HashFile(pending.File), pending.Sha256, StringComparison.OrdinalIgnoreCase))
                { DropPending(); return false; }
                lock (_gate)
                {
                    // The attempt is counted and saved before launching, so a launch that ends
                    // this process still counts. With MaxInstallAttempts at 2, the third call
                    // returns false and Evaluate marks the release as stalled.
                    pending.Attempts++;
                    SaveState();
                }
                string log = Path.Combine(_options.UpdatesDirectory, "install-" + pending.Version + ".log");
                // One log per version in the updates directory, quoted in case the path contains
                // spaces.
                string args = _options.InstallerArguments + " /LOG=\"" + log + "\"";
                Func<string, string, bool> launcher = _options.Launcher ?? StartProcess;
                return launcher(pending.File, args);
            }
            catch
            {
                // Any failure, including one inside a custom launcher, reports no launch instead
                // of throwing to the caller.
                return false;
            }
        }

        /// <summary>
        /// Looks for processes named acad or acadlt, other than ownProcessId, that have not exited.
        /// Processes that cannot be queried are skipped, and every Process handle is disposed.
        /// </summary>
        private static bool OtherHostRunning(int ownProcessId)
        {
            foreach (string name in new[] { "acad", "acadlt" })
            {
                Process[] matches;
                try { matches = Process.GetProcessesByName(name); }
                catch { continue; }
                foreach (Process match in matches)
                {
                    try { if (match.Id != ownProcessId && !match.HasExited) return true; }
                    catch { }
                    finally { match.Dispose(); }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the file through the shell, with the temp folder as working directory; true means
        /// a process object came back.
        /// </summary>
        private static bool StartProcess(string file, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, args);
            start.UseShellExecute = true;
            start.WorkingDirectory = Path.GetTempPath();
            using (Process process = Process.Start(start)) return process != null;
        }

        /// <summary>
        /// Compares the persisted last-run version with the running one; for example, a last run of
        /// 1.2 with 1.3 running sets UpdatedFrom to 1.2. It then records the running version and
        /// deletes a pending installer that is not newer than it. State is written only when
        /// something changed.
        /// </summary>
        private void ReconcileWithRunningVersion()
        {
            lock (_gate)
            {
                string current = _options.CurrentVersion;
                bool changed = false;
                if (!string.IsNullOrEmpty(_state.LastRunVersion) && AppVersionInfo.IsNewer(current, _state.LastRunVersion))
                    _updatedFrom = _state.LastRunVersion;
                if (_state.LastRunVersion != current) { _state.LastRunVersion = current; changed = true; }
                if (_state.Pending != null && !AppVersionInfo.IsNewer(_state.Pending.Version, current))
                { TryDelete(_state.Pending.File); _state.Pending = null; changed = true; }
                if (changed) SaveState();
            }
        }

        /// <summary>
        /// May be called while _gate is already held, as Evaluate does, because Monitor locks are
        /// re-entrant.
        /// </summary>
        private void DropPending()
        {
            lock (_gate)
            {
                if (_state.Pending == null) return;
                TryDelete(_state.Pending.File);
                _state.Pending = null;
                SaveState();
            }
        }

        /// <summary>Corrupt or missing state starts over; the plugin must still load.</summary>
        private State LoadState()
        {
            try
            {
                if (File.Exists(_stateFile))
                    return JsonSerializer.Deserialize<State>(File.ReadAllText(_stateFile)) ?? new State();
            }
            catch { }
            return new State();
        }

        /// <summary>
        /// Writes a .tmp file and moves it into place, so a failed write leaves the previous
        /// state.json as it was. Errors are swallowed, and the in-memory state stays in effect for
        /// the session.
        /// </summary>
        private void SaveState()
        {
            try
            {
                Directory.CreateDirectory(_options.UpdatesDirectory);
                string temp = _stateFile + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(_stateFile)) File.Delete(_stateFile);
                File.Move(temp, _stateFile);
            }
            catch { }
        }

        /// <summary>
        /// A missing property and a non-string one both read as null, so numbers or nulls in the
        /// manifest count as absent.
        /// </summary>
        private static string Str(JsonElement obj, string name)
        {
            JsonElement value;
            return obj.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }

        private static bool IsHttps(string url)
        {
            Uri parsed;
            return Uri.TryCreate(url, UriKind.Absolute, out parsed) && parsed.Scheme == Uri.UriSchemeHttps;
        }

        private static bool IsSha256(string s)
        {
            // Exactly 64 lowercase hex characters, the hex length of a SHA-256 digest.
            if (s.Length != 64) return false;
            foreach (char ch in s)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
            return true;
        }

        private static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Hex(sha.ComputeHash(input));
        }

        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // x2 gives two lowercase hex digits per byte, the same form ParseManifest stores.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private static string Short(Exception ex)
        {
            // When an HttpRequestException wraps another exception, the inner message is shown. A
            // TaskCanceledException, such as an expired request limit, gets a plain timeout
            // message instead.
            Exception leaf = ex is HttpRequestException && ex.InnerException != null ? ex.InnerException : ex;
            return ex is TaskCanceledException ? "the server did not answer in time" : leaf.Message;
        }

        /// <summary>
        /// Shape of state.json for System.Text.Json; public setters allow deserialization, and
        /// properties missing from the file keep their defaults.
        /// </summary>
        public sealed class State
        {
            public string LastRunVersion { get; set; }
            public bool AutoInstall { get; set; }
            public PendingInstall Pending { get; set; }
        }

        /// <summary>
        /// A downloaded installer awaiting launch; Attempts counts the launches
        /// LaunchPendingInstaller has started.
        /// </summary>
        public sealed class PendingInstall
        {
            public string Version { get; set; } = "";
            public string File { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public int Attempts { get; set; }
        }
    }
}
