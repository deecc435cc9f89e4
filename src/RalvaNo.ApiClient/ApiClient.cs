/*
 * Wraps the desktop catalog, wiki, feedback, seat and usage-session HTTP endpoints behind typed
 * async methods. Most public methods build a relative path and query, escaping each string value,
 * optionally serialize an anonymous object to JSON, and hand off to the private SendAsync.
 * SendAsync attaches the anon key as both the apikey and Bearer headers, adds whatever license,
 * fingerprint and app-version values the session carries, and deserializes the reply into an
 * internal wire DTO that Mappers turns into a model. The two PNG upload methods build their
 * requests by hand because their body is raw bytes and they read no reply on success. Every
 * non-success status goes through ToException, so callers see one exception type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.ApiClient
{
    /// <summary>Create-time configuration. The anon key is public — shipping it inside the add-in EXE is
    /// intentional; trust comes from the license credential the requests carry.</summary>
    public sealed class RalvaNoApiOptions
    {
        public string BaseUrl { get; set; } = "https://api.ralvano.example/functions/v1";
        public string AnonKey { get; set; } = "";
        /// <summary>
        /// Read once by the CatalogApiClient constructor, which clamps it to at least 5 seconds, so
        /// a value of 2 still yields a 5-second HttpClient timeout.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
    }

    /// <summary>Per-engineer session state.</summary>
    public sealed class RalvaNoSession
    {
        public string LicenseKey { get; set; } = "";      // CAD-XXXX-XXXX-XXXX-XXXX
        public string DeviceFingerprint { get; set; }
        public string AppVersion { get; set; }
        /// <summary>
        /// A key made only of whitespace counts as no license, so no x-license-key header is sent
        /// for it.
        /// </summary>
        public bool HasLicense => !string.IsNullOrWhiteSpace(LicenseKey);
    }

    /// <summary>Query for the asset library browser.</summary>
    public sealed class AssetQuery
    {
        public string CategoryId { get; set; }            // null = all (top-level browse / AEC library)
        public string Query { get; set; }                 // name / description / tags
        public string Platform { get; set; } = "AUTOCAD";
        public string Format { get; set; } = "DWG_BLOCK";
        /// <summary>
        /// Limit and Offset are always sent, unlike the string filters below, which are dropped
        /// when blank.
        /// </summary>
        public int Limit { get; set; } = 60;
        public int Offset { get; set; }
        public string Catalog { get; set; }               // null/""/"aec" = building assets; "fasteners_bolts" etc. = industrial blocks
    }

    /// <summary>
    /// Typed client for the desktop catalog endpoints. Implements <see cref="ICatalogApiClient"/> so it
    /// slots in behind the library tab without the Add-In depending on HTTP details. All calls are async,
    /// cancel-aware, and throw <see cref="RalvaNoApiException"/> on failure (HTTP error body → friendly typed error).
    /// </summary>
    public sealed class CatalogApiClient : ICatalogApiClient, IDisposable
    {
        private readonly HttpClient _http;
        private readonly RalvaNoApiOptions _opts;
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public CatalogApiClient(RalvaNoApiOptions options, HttpClient http = null)
        {
            // Options are kept by reference and read on every request, so later changes to BaseUrl
            // or AnonKey affect later calls, while TimeoutSeconds is applied only here.
            _opts = options ?? throw new ArgumentNullException(nameof(options));
            _http = http ?? new HttpClient();
            // HttpClient refuses Timeout changes once it has sent a request, so a supplied client
            // must be unused when passed in.
            _http.Timeout = TimeSpan.FromSeconds(Math.Max(5, _opts.TimeoutSeconds));
        }

        public async Task<List<AssetCategory>> GetCategoryTreeAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            // view=tree and view=flat hit the same endpoint and share CategoriesResponse; only the
            // server's shaping of the list differs.
            var r = await SendAsync<CategoriesResponse>(HttpMethod.Get, "catalog-categories?view=tree", s, null, ct).ConfigureAwait(false);
            return r.Categories.ConvertAll(Mappers.ToModel);
        }

        public async Task<List<AssetCategory>> GetCategoriesFlatAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            var r = await SendAsync<CategoriesResponse>(HttpMethod.Get, "catalog-categories?view=flat", s, null, ct).ConfigureAwait(false);
            return r.Categories.ConvertAll(Mappers.ToModel);
        }

        public async Task<AssetListResult> ListAssetsAsync(RalvaNoSession s, AssetQuery q, CancellationToken ct = default)
        {
            // Platform and Format go through Uri.EscapeDataString unconditionally, which throws on
            // null, so an AssetQuery must keep both non-null.
            var sb = new StringBuilder("catalog-assets?");
            sb.Append("platform=").Append(Uri.EscapeDataString(q.Platform));
            sb.Append("&format=").Append(Uri.EscapeDataString(q.Format));
            sb.Append("&limit=").Append(q.Limit).Append("&offset=").Append(q.Offset);
            if (!string.IsNullOrWhiteSpace(q.CategoryId)) sb.Append("&categoryId=").Append(Uri.EscapeDataString(q.CategoryId));
            // Free text is escaped, so a query of "steel beam" is sent as q=steel%20beam.
            if (!string.IsNullOrWhiteSpace(q.Query)) sb.Append("&q=").Append(Uri.EscapeDataString(q.Query));
            if (!string.IsNullOrWhiteSpace(q.Catalog)) sb.Append("&catalog=").Append(Uri.EscapeDataString(q.Catalog));

            var r = await SendAsync<AssetListResponse>(HttpMethod.Get, sb.ToString(), s, null, ct).ConfigureAwait(false);
            var result = new AssetListResult();
            foreach (var a in r.Assets) result.Assets.Add(Mappers.ToModel(a));
            // When the server omits paging, the result keeps whatever Limit, Offset and Count
            // AssetListResult starts with, not the requested values.
            if (r.Paging != null)
            {
                result.Limit = r.Paging.Limit;
                result.Offset = r.Paging.Offset;
                result.Count = r.Paging.Count;
            }
            return result;
        }

        public async Task<List<ScriptTool>> GetScriptToolsAsync(RalvaNoSession s, string platform = "AUTOCAD", CancellationToken ct = default)
        {
            // platform defaults to "AUTOCAD" and must be non-null for the escape call.
            string rel = "catalog-scripts?platform=" + Uri.EscapeDataString(platform);
            var r = await SendAsync<ScriptToolsResponse>(HttpMethod.Get, rel, s, null, ct).ConfigureAwait(false);
            return r.Scripts.ConvertAll(Mappers.ToModel);
        }

        public async Task<Asset> GetAssetAsync(RalvaNoSession s, string assetId, CancellationToken ct = default)
        {
            // The asset detail reply carries the formats separately, so they are mapped and
            // appended onto the mapped asset's Formats list.
            var r = await SendAsync<AssetDetailResponse>(HttpMethod.Get, "catalog-assets/" + Uri.EscapeDataString(assetId), s, null, ct).ConfigureAwait(false);
            var a = Mappers.ToModel(r.Asset);
            foreach (var f in r.Formats) a.Formats.Add(Mappers.ToModel(f));
            return a;
        }

        public async Task<LibraryUpdates> CheckUpdatesAsync(RalvaNoSession s, DateTimeOffset? since, CancellationToken ct = default)
        {
            string rel = "catalog-updates";
            // The timestamp is converted to UTC and written in the round-trip "o" form; escaping
            // turns its colons and plus sign into %3A and %2B so the plus is not read as a space.
            // With no since value the endpoint is called bare.
            if (since.HasValue) rel += "?since=" + Uri.EscapeDataString(since.Value.ToUniversalTime().ToString("o"));
            var r = await SendAsync<LibraryUpdatesResponse>(HttpMethod.Get, rel, s, null, ct).ConfigureAwait(false);
            return Mappers.ToModel(r);
        }

        public async Task<List<AssetFormat>> GetAssetFormatsAsync(RalvaNoSession s, string assetId, CancellationToken ct = default)
        {
            var r = await SendAsync<FormatsResponse>(HttpMethod.Get, "catalog-assets/" + Uri.EscapeDataString(assetId) + "/formats", s, null, ct).ConfigureAwait(false);
            return r.Formats.ConvertAll(Mappers.ToModel);
        }

        public async Task<DownloadToken> CreateDownloadTokenAsync(RalvaNoSession s, string assetId, string formatId, CancellationToken ct = default)
        {
            // Serialized with default options, so the JSON keys are exactly the camelCase variable
            // names assetId and formatId.
            var body = JsonSerializer.Serialize(new { assetId, formatId });
            var r = await SendAsync<DownloadTokenDto>(HttpMethod.Post, "catalog-download-token", s, body, ct).ConfigureAwait(false);
            return Mappers.ToModel(r);
        }

        public async Task<string> SubmitFeedbackAsync(RalvaNoSession s, string kind, string subject, string body, string contactEmail, CancellationToken ct = default)
        {
            var json = JsonSerializer.Serialize(new { kind = kind, subject = subject, body = body, contactEmail = contactEmail });
            var r = await SendAsync<FeedbackSubmitResponse>(HttpMethod.Post, "feedback", s, json, ct).ConfigureAwait(false);
            // A successful reply without a ticket yields an empty string rather than null.
            return r.Ticket?.Id ?? "";
        }

        public async Task<List<FeedbackTicket>> ListFeedbackAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            var r = await SendAsync<FeedbackListResponse>(HttpMethod.Get, "feedback", s, null, ct).ConfigureAwait(false);
            return r.Tickets.ConvertAll(Mappers.ToModel);
        }

        public async Task<Branding> GetBrandingAsync(CancellationToken ct = default)
        {
            // A fresh session has an empty license key and no fingerprint or version, so only the
            // apikey and Bearer headers go out for branding.
            var r = await SendAsync<BrandingDto>(HttpMethod.Get, "branding", new RalvaNoSession(), null, ct).ConfigureAwait(false);
            return Mappers.ToModel(r);
        }

        // ── Innovation Wiki ─────────────────────────
        public async Task<List<WikiPage>> GetWikiPagesAsync(RalvaNoSession s, string discipline = null, string status = null, CancellationToken ct = default)
        {
            var q = new List<string>();
            if (!string.IsNullOrEmpty(discipline)) q.Add("discipline=" + Uri.EscapeDataString(discipline));
            if (!string.IsNullOrEmpty(status)) q.Add("status=" + Uri.EscapeDataString(status));
            // Filters are joined only when present: discipline "mep" with no status gives
            // wiki?discipline=mep, and neither gives plain wiki.
            string rel = "wiki" + (q.Count > 0 ? "?" + string.Join("&", q) : "");
            var r = await SendAsync<WikiListResponse>(HttpMethod.Get, rel, s, null, ct).ConfigureAwait(false);
            return r.Pages.ConvertAll(Mappers.ToModel);
        }

        public async Task<WikiPage> GetWikiPageAsync(RalvaNoSession s, string idOrSlug, CancellationToken ct = default)
        {
            var r = await SendAsync<WikiDetailResponse>(HttpMethod.Get, "wiki/" + Uri.EscapeDataString(idOrSlug), s, null, ct).ConfigureAwait(false);
            // A reply without a page maps to an empty WikiPage instead of null, so callers need no
            // null check.
            return r.Page != null ? Mappers.ToModel(r.Page) : new WikiPage();
        }

        public async Task<string> SubmitWikiAsync(RalvaNoSession s, string discipline, string title, string summary, string body, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { discipline = discipline, title = title, summary = summary, body = body });
            var r = await SendAsync<WikiSubmitResponse>(HttpMethod.Post, "wiki", s, json, ct).ConfigureAwait(false);
            // Returns the created page id, or an empty string when the reply carries no page.
            return r.Page?.Id ?? "";
        }

        // Thumbnail upload — raw PNG bytes (`image/png`), slot 1 or 2.
        public async Task UploadWikiImageAsync(RalvaNoSession s, string id, byte[] pngBytes, int slot = 1, string caption = null, CancellationToken ct = default)
        {
            // Any slot other than 2 is sent as 1, so 0 or 3 both become slot=1.
            string url = _opts.BaseUrl.TrimEnd('/') + "/wiki/" + Uri.EscapeDataString(id) + "/image?slot=" + (slot == 2 ? "2" : "1");
            if (!string.IsNullOrWhiteSpace(caption)) url += "&caption=" + Uri.EscapeDataString(caption);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // Headers are set here rather than through SendAsync because the body is raw bytes,
            // not JSON; only the anon key and the license key are attached.
            req.Headers.TryAddWithoutValidation("apikey", _opts.AnonKey);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _opts.AnonKey);
            if (s.HasLicense) req.Headers.TryAddWithoutValidation("x-license-key", s.LicenseKey);
            req.Content = new ByteArrayContent(pngBytes);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // On success nothing is read from the reply; on failure the body is read so
            // ToException can extract the server error.
            if (!resp.IsSuccessStatusCode) throw ToException((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<WikiEditResult> EditWikiAsync(RalvaNoSession s, string id, string title, string summary, string body, string note, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { title = title, summary = summary, body = body, note = note });
            // The PATCH method is built by name; the body carries the edit note together with the
            // new title, summary and body.
            var r = await SendAsync<WikiEditResponse>(new HttpMethod("PATCH"), "wiki/" + Uri.EscapeDataString(id), s, json, ct).ConfigureAwait(false);
            return new WikiEditResult { Revision = r.Revision, VotesReset = r.VotesReset, Message = r.Message };
        }

        public async Task<WikiProfile> GetWikiProfileAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            var r = await SendAsync<WikiProfileResponse>(HttpMethod.Get, "wiki/profile", s, null, ct).ConfigureAwait(false);
            // A missing display name becomes an empty string so the UI can bind it directly.
            return new WikiProfile { DisplayName = r.DisplayName ?? "", Company = r.Company, IsSet = r.IsSet };
        }

        public async Task<WikiProfile> SetWikiProfileAsync(RalvaNoSession s, string displayName, string company, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { displayName = displayName, company = company });
            var r = await SendAsync<WikiProfileResponse>(HttpMethod.Post, "wiki/profile", s, json, ct).ConfigureAwait(false);
            // IsSet is forced true because SendAsync throws on any failed status, and the
            // submitted name stands in when the reply omits one.
            return new WikiProfile { DisplayName = r.DisplayName ?? displayName, Company = r.Company, IsSet = true };
        }

        public async Task<WikiReviewResult> ReviewWikiAsync(RalvaNoSession s, string id, string vote, string comment, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { vote = vote, comment = comment });
            var r = await SendAsync<WikiReviewResponse>(HttpMethod.Post, "wiki/" + Uri.EscapeDataString(id) + "/review", s, json, ct).ConfigureAwait(false);
            // A missing status is reported as "pending", alongside the approval, rejection and
            // remaining counts from the server.
            return new WikiReviewResult { Approvals = r.Approvals, Rejections = r.Rejections, Remaining = r.Remaining, Status = r.Status ?? "pending" };
        }

        // Raw PNG bytes, not multipart.
        public async Task UploadFeedbackAttachmentAsync(RalvaNoSession s, string ticketId, byte[] pngBytes, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _opts.BaseUrl.TrimEnd('/') + "/feedback/" + Uri.EscapeDataString(ticketId) + "/attachment");
            req.Headers.TryAddWithoutValidation("apikey", _opts.AnonKey);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _opts.AnonKey);
            if (s.HasLicense) req.Headers.TryAddWithoutValidation("x-license-key", s.LicenseKey);
            // Unlike the wiki image upload, this also sends x-app-version when the session has
            // one.
            if (!string.IsNullOrEmpty(s.AppVersion)) req.Headers.TryAddWithoutValidation("x-app-version", s.AppVersion);
            req.Content = new ByteArrayContent(pngBytes);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw ToException((int)resp.StatusCode, body);
            }
        }

        // ── Seat management ─────

        /// <summary>Claims this machine's seat: POST license-device with action "activate".</summary>
        public async Task<DeviceActivation> ActivateDeviceAsync(RalvaNoSession s, string label = null, string os = null, CancellationToken ct = default)
        {
            // Null label or os are serialized as JSON nulls, since default serializer options
            // write null properties.
            string json = JsonSerializer.Serialize(new { action = "activate", label = label, os = os });
            var r = await SendAsync<DeviceActivationDto>(HttpMethod.Post, "license-device", s, json, ct).ConfigureAwait(false);
            return new DeviceActivation { Activated = r.Activated, DeviceId = r.DeviceId, DevicesUsed = r.DevicesUsed, MaxDevices = r.MaxDevices };
        }

        public async Task DeactivateDeviceAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { action = "deactivate" });
            // The reply is deserialized and discarded, but SendAsync still throws empty_response
            // if the body is the JSON literal null, so the server must return an object even here.
            await SendAsync<DeviceActivationDto>(HttpMethod.Post, "license-device", s, json, ct).ConfigureAwait(false);
        }

        // ── Usage sessions ─────────────────────────
        /// <summary>Telemetry only. The heartbeat interval falls back to 300 seconds when the server omits it.</summary>
        public async Task<UsageSessionInfo> StartUsageSessionAsync(RalvaNoSession s, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { action = "start" });
            var r = await SendAsync<UsageSessionDto>(HttpMethod.Post, "usage-session", s, json, ct).ConfigureAwait(false);
            // SessionId falls back to an empty string, and an absent interval becomes 300 seconds.
            return new UsageSessionInfo { SessionId = r.SessionId ?? "", HeartbeatIntervalSeconds = r.HeartbeatIntervalSec ?? 300 };
        }

        public async Task HeartbeatUsageSessionAsync(RalvaNoSession s, string sessionId, CancellationToken ct = default)
        {
            // The body key is session_id in snake_case, unlike the camelCase keys of the other
            // request bodies.
            string json = JsonSerializer.Serialize(new { action = "heartbeat", session_id = sessionId });
            await SendAsync<UsageSessionDto>(HttpMethod.Post, "usage-session", s, json, ct).ConfigureAwait(false);
        }

        public async Task EndUsageSessionAsync(RalvaNoSession s, string sessionId, CancellationToken ct = default)
        {
            string json = JsonSerializer.Serialize(new { action = "end", session_id = sessionId });
            await SendAsync<UsageSessionDto>(HttpMethod.Post, "usage-session", s, json, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared path for all JSON endpoints. For example, BaseUrl ".../v1/" and relative
        /// "wiki/profile" become ".../v1/wiki/profile", because the trailing slash is trimmed
        /// before one is added.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string relative, RalvaNoSession s, string jsonBody, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(method, _opts.BaseUrl.TrimEnd('/') + "/" + relative))
            {
                req.Headers.TryAddWithoutValidation("apikey", _opts.AnonKey);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _opts.AnonKey);
                // Each optional header is added only when the session carries a value, so an
                // unlicensed session sends just the anon-key headers.
                if (s.HasLicense) req.Headers.TryAddWithoutValidation("x-license-key", s.LicenseKey);
                if (!string.IsNullOrEmpty(s.DeviceFingerprint)) req.Headers.TryAddWithoutValidation("x-device-fingerprint", s.DeviceFingerprint);
                if (!string.IsNullOrEmpty(s.AppVersion)) req.Headers.TryAddWithoutValidation("x-app-version", s.AppVersion);
                // GET calls pass null and so send no content; only a non-null body gets a UTF-8
                // application/json StringContent.
                if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
                {
                    // The body is read before the status check so that error replies can be parsed
                    // by ToException.
                    string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) throw ToException((int)resp.StatusCode, raw);
                    try
                    {
                        var body = JsonSerializer.Deserialize<T>(raw, Json);
                        // A body of the JSON literal null deserializes to null; the exception
                        // thrown here is not a JsonException, so it passes the catch below
                        // unchanged.
                        if (body == null) throw new RalvaNoApiException((int)resp.StatusCode, "empty_response", "The server returned an empty response.");
                        return body;
                    }
                    catch (JsonException ex)
                    {
                        // An empty or non-JSON success body, such as an HTML page, lands here as
                        // bad_response carrying the original status code.
                        throw new RalvaNoApiException((int)resp.StatusCode, "bad_response", "Could not parse the server response: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the server's error code, message and request id; when the message is missing the
        /// code doubles as the message.
        /// </summary>
        private static RalvaNoApiException ToException(int status, string body)
        {
            try
            {
                var err = JsonSerializer.Deserialize<ErrorDto>(body, Json);
                if (err != null && !string.IsNullOrEmpty(err.Error))
                    return new RalvaNoApiException(status, err.Error, err.Message ?? err.Error, err.RequestId);
            }
            catch { /* fall through to generic */ }
            // Used when the body is not JSON or has no error field, so a 502 HTML page becomes
            // code "http_502".
            return new RalvaNoApiException(status, "http_" + status, "Request failed with HTTP " + status + ".");
        }

        /// <summary>
        /// Disposes the HttpClient the instance holds, including one passed to the constructor.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }

    // ── Wire DTOs (server's snake_case payload, PascalCase API) ─────────────
    internal sealed class CategoriesResponse
    {
        /// <summary>
        /// Collection properties start as empty lists, so a reply missing the field maps to an
        /// empty result instead of a null reference in ConvertAll or foreach.
        /// </summary>
        [JsonPropertyName("categories")] public List<CategoryDto> Categories { get; set; } = new List<CategoryDto>();
    }

    internal sealed class CategoryDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("parent_id")] public string ParentId { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("icon")] public string Icon { get; set; }
        [JsonPropertyName("display_order")] public int DisplayOrder { get; set; }
        /// <summary>
        /// No default is set, so this stays null unless the payload includes a children array.
        /// </summary>
        [JsonPropertyName("children")] public List<CategoryDto> Children { get; set; }
    }

    internal sealed class AssetListResponse
    {
        /// <summary>
        /// Left null when the reply has no paging object, which ListAssetsAsync checks before
        /// copying.
        /// </summary>
        [JsonPropertyName("paging")] public PagingDto Paging { get; set; }
        [JsonPropertyName("assets")] public List<AssetListItemDto> Assets { get; set; } = new List<AssetListItemDto>();
    }

    internal sealed class PagingDto
    {
        [JsonPropertyName("limit")] public int Limit { get; set; }
        [JsonPropertyName("offset")] public int Offset { get; set; }
        [JsonPropertyName("count")] public int Count { get; set; }
    }

    // ── Library "what's new" response (server's snake_case) ─────────────────
    internal sealed class LibraryUpdatesResponse
    {
        [JsonPropertyName("count")] public int Count { get; set; }
        [JsonPropertyName("new_count")] public int NewCount { get; set; }
        [JsonPropertyName("updated_count")] public int UpdatedCount { get; set; }
        [JsonPropertyName("wiki_new_count")] public int WikiNewCount { get; set; }
        [JsonPropertyName("review_queue_count")] public int ReviewQueueCount { get; set; }
        [JsonPropertyName("pending_total")] public int PendingTotal { get; set; }
        /// <summary>
        /// Kept as the raw string from the payload; no parsing happens in this class.
        /// </summary>
        [JsonPropertyName("server_time")] public string ServerTime { get; set; }
        [JsonPropertyName("truncated")] public bool Truncated { get; set; }
        [JsonPropertyName("assets")] public List<UpdateItemDto> Assets { get; set; } = new List<UpdateItemDto>();
    }

    internal sealed class UpdateItemDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("slug")] public string Slug { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("discipline")] public string Discipline { get; set; }
        [JsonPropertyName("thumbnail_url")] public string ThumbnailUrl { get; set; }
        [JsonPropertyName("changed_at")] public string ChangedAt { get; set; }
        [JsonPropertyName("is_new")] public bool IsNew { get; set; }
        [JsonPropertyName("format_version")] public string FormatVersion { get; set; }
    }

    internal sealed class ScriptToolsResponse
    {
        [JsonPropertyName("scripts")] public List<ScriptToolDto> Scripts { get; set; } = new List<ScriptToolDto>();
    }

    internal sealed class ScriptToolDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("command")] public string Command { get; set; } = "";
        [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; }
        [JsonPropertyName("summary")] public string Summary { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("steps")] public List<string> Steps { get; set; } = new List<string>();
        [JsonPropertyName("script_body")] public string ScriptBody { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// Defaults to 1 when the payload has no version field.
        /// </summary>
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
    }

    internal sealed class AssetListItemDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("tags")] public string[] Tags { get; set; }
        [JsonPropertyName("discipline")] public string Discipline { get; set; }
        [JsonPropertyName("manufacturer")] public string Manufacturer { get; set; }
        [JsonPropertyName("access_tier")] public string AccessTier { get; set; }
        [JsonPropertyName("thumbnail_url")] public string ThumbnailUrl { get; set; }
        [JsonPropertyName("preview_model_url")] public string PreviewModelUrl { get; set; }
        /// <summary>
        /// A nested format object whose mapping is left to Mappers along with the rest of the list
        /// item.
        /// </summary>
        [JsonPropertyName("default_format")] public FormatDto DefaultFormat { get; set; }
        [JsonPropertyName("format_count")] public int FormatCount { get; set; }
        [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; }
    }
}
