using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The Edit Scripts tab becomes cloud-managed here: a refresh downloads the live catalog,
    /// writes each tool's script body into the persistent script cache, and the tab
    /// points at those files instead of the bundled ones.
    ///
    /// Two rules are deliberately conservative. A persisted copy of the catalog is loaded
    /// first, and the in-memory reference only ever moves to a new, non-empty list — so the
    /// tab can never be left emptier than the version it shipped with, offline, off-licence,
    /// or against a server that serves nothing. Scripts are rewritten only when their
    /// checksum changed.
    /// </summary>
    public sealed class CloudScriptToolService : IScriptToolService
    {
        /// <summary>
        /// Compact JSON keeps the persisted catalog small; the same options are used to read it
        /// back.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = false };
        /// <summary>
        /// Scripts are written without a BOM, which a host script loader could otherwise read as
        /// stray characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;
        private readonly IScriptToolService _bundled;
        private readonly string _cacheDir;
        private readonly string _catalogFile;
        /// <summary>
        /// volatile so a reader on another thread sees the swapped list after RefreshAsync replaces
        /// it.
        /// </summary>
        private volatile List<ScriptTool> _tools;

        public CloudScriptToolService(ICatalogApiClient api, RalvaNoSession session,
            IScriptToolService bundled, string cacheDir)
        {
            _api = api;
            _session = session;
            _bundled = bundled;
            _cacheDir = cacheDir;
            _catalogFile = Path.Combine(cacheDir, "scripts-catalog.json");
            // A failure here only means later writes fail; every write path already swallows that.
            try { Directory.CreateDirectory(cacheDir); } catch { /* best effort */ }
            // The persisted catalog beats the bundled list, so the last good cloud copy survives
            // restarts.
            _tools = LoadCachedCatalog() ?? new List<ScriptTool>(bundled.GetTools());
        }

        public IReadOnlyList<ScriptTool> GetTools() => _tools;

        public string? ResolveScriptPath(ScriptTool tool)
        {
            if (tool == null) return null;
            if (!string.IsNullOrEmpty(tool.FileName))
            {
                var cached = CachePathFor(tool.FileName!);
                // CachePathFor returns null for names escaping the cache directory, and those fall
                // back to the bundled copy.
                if (cached != null && File.Exists(cached)) return cached;
            }
            // Not cached: the bundled copy keeps today's behaviour.
            return _bundled.ResolveScriptPath(tool);
        }

        public async Task RefreshAsync(CancellationToken ct = default)
        {
            // Without a licence the server would reject the call, so the current list is kept as
            // is.
            if (!_session.HasLicense) return;

            List<ScriptTool> remote;
            try
            {
                // The product name is fixed to "AUTOCAD"; every other product's tools are never
                // requested here.
                remote = await _api.GetScriptToolsAsync(_session, "AUTOCAD", ct).ConfigureAwait(false);
            }
            catch
            {
                return;   // offline / rejected — keep what is cached
            }
            if (remote == null || remote.Count == 0) return;   // nothing served — keep the last good copy

            // Built from the list in use before this refresh, so checksums are compared against
            // what was last written.
            var previous = new Dictionary<string, ScriptTool>();
            foreach (var t in _tools)
                if (!string.IsNullOrEmpty(t.Id)) previous[t.Id!] = t;

            foreach (var tool in remote)
            {
                if (!string.IsNullOrEmpty(tool.ScriptBody) && !string.IsNullOrEmpty(tool.FileName))
                {
                    try
                    {
                        var dest = CachePathFor(tool.FileName!);
                        // Tools with no id would throw on lookup; the catch below absorbs that and
                        // only skips writing that script.
                        previous.TryGetValue(tool.Id!, out var old);
                        // Rewrite when the file is missing, no previous checksum is known, or the
                        // checksum changed.
                        if (dest != null && (!File.Exists(dest)
                            || string.IsNullOrEmpty(old?.Sha256)
                            || !string.Equals(old!.Sha256, tool.Sha256, StringComparison.OrdinalIgnoreCase)))
                        {
                            File.WriteAllText(dest, tool.ScriptBody!, Utf8NoBom);
                        }
                    }
                    catch { /* an unwritable cache must not break the tab */ }
                }
                // The body never sits on the long-lived list once it has been written out.
                tool.ScriptBody = null;
            }

            // Only reached with a non-empty list, so the tab never drops to fewer tools than the
            // server served.
            _tools = remote;
            try
            {
                // Bodies were nulled above, so the persisted catalog holds metadata only, not
                // script text.
                File.WriteAllText(_catalogFile, JsonSerializer.Serialize(remote, Json), Utf8NoBom);
            }
            catch { /* best effort — the in-memory copy still serves this session */ }
        }

        private string? CachePathFor(string fileName)
        {
            try
            {
                // Trailing separators are stripped so the prefix below has exactly one, whatever
                // form cacheDir was given in.
                var root = Path.GetFullPath(_cacheDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(root, fileName));
                var prefix = root + Path.DirectorySeparatorChar;
                // The separator on the prefix stops a sibling such as "cache2" matching root
                // "cache"; ".." or rooted names resolve outside and get null.
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        private List<ScriptTool>? LoadCachedCatalog()
        {
            try
            {
                if (!File.Exists(_catalogFile)) return null;
                var list = JsonSerializer.Deserialize<List<ScriptTool>>(File.ReadAllText(_catalogFile), Json);
                // An empty persisted list is treated as absent, so the bundled list is used
                // instead.
                return list != null && list.Count > 0 ? list : null;
            }
            catch { return null; }
        }
    }
}
