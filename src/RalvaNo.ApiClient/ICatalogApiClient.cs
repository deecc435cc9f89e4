/*
 * Declares the asynchronous contract for reaching the catalogue service: category and asset
 * browsing, update checks, download tokens, feedback tickets, wiki pages with reviews and
 * profiles, and device seat and usage-session licensing. Each call returns a Task of a typed
 * result rather than raw JSON, and each accepts an optional CancellationToken. The usage-session
 * calls fit together: StartUsageSessionAsync returns a UsageSessionInfo with a string SessionId
 * and a heartbeat interval, and the heartbeat and end calls take a string sessionId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.ApiClient;

/// <summary>
/// Calls to the catalogue service. Every call except branding takes a RalvaNoSession, so branding
/// can load before sign-in.
/// </summary>
public interface ICatalogApiClient
{
    Task<List<AssetCategory>> GetCategoryTreeAsync(RalvaNoSession session,
        CancellationToken ct = default);
    Task<List<AssetCategory>> GetCategoriesFlatAsync(RalvaNoSession session,
        CancellationToken ct = default);
    /// <summary>
    /// The platform defaults to "AUTOCAD", the same value Mappers substitutes when a format arrives
    /// without a platform.
    /// </summary>
    Task<List<ScriptTool>> GetScriptToolsAsync(RalvaNoSession session,
        string platform = "AUTOCAD", CancellationToken ct = default);
    Task<AssetListResult> ListAssetsAsync(RalvaNoSession session, AssetQuery query,
        CancellationToken ct = default);
    /// <summary>
    /// The since value may be null. The returned LibraryUpdates carries a ServerTime that is null
    /// whenever the server's timestamp text fails to parse.
    /// </summary>
    Task<LibraryUpdates> CheckUpdatesAsync(RalvaNoSession session,
        DateTimeOffset? since, CancellationToken ct = default);
    Task<Asset> GetAssetAsync(RalvaNoSession session, string assetId,
        CancellationToken ct = default);
    Task<List<AssetFormat>> GetAssetFormatsAsync(RalvaNoSession session, string assetId,
        CancellationToken ct = default);
    /// <summary>
    /// Both the asset id and the format id are passed. The resulting DownloadToken holds a Url
    /// together with ExpiresIn and ExpiresAt.
    /// </summary>
    Task<DownloadToken> CreateDownloadTokenAsync(RalvaNoSession session,
        string assetId, string formatId, CancellationToken ct = default);
    Task<string> SubmitFeedbackAsync(RalvaNoSession session, string kind,
        string subject, string body, string? contactEmail, CancellationToken ct = default);
    Task<List<FeedbackTicket>> ListFeedbackAsync(RalvaNoSession session,
        CancellationToken ct = default);
    Task<Branding> GetBrandingAsync(CancellationToken ct = default);
    Task<List<WikiPage>> GetWikiPagesAsync(RalvaNoSession session,
        string? discipline = null, string? status = null, CancellationToken ct = default);
    Task<WikiPage> GetWikiPageAsync(RalvaNoSession session, string idOrSlug,
        CancellationToken ct = default);
    Task<string> SubmitWikiAsync(RalvaNoSession session, string discipline, string title,
        string summary, string body, CancellationToken ct = default);
    /// <summary>
    /// The slot defaults to 1 and the caption is optional. A wiki page model holds two image URLs,
    /// each with its own caption.
    /// </summary>
    Task UploadWikiImageAsync(RalvaNoSession session, string id, byte[] pngBytes, int slot = 1,
        string? caption = null, CancellationToken ct = default);
    Task<WikiEditResult> EditWikiAsync(RalvaNoSession session, string id, string title,
        string summary, string body, string note, CancellationToken ct = default);
    Task<WikiProfile> GetWikiProfileAsync(RalvaNoSession session, CancellationToken ct = default);
    Task<WikiProfile> SetWikiProfileAsync(RalvaNoSession session, string? displayName,
        string? company, CancellationToken ct = default);
    /// <summary>
    /// The vote is a free string, and the result reports approvals, rejections, remaining and
    /// status as mapped from a WikiReviewResponse.
    /// </summary>
    Task<WikiReviewResult> ReviewWikiAsync(RalvaNoSession session, string id, string vote,
        string? comment, CancellationToken ct = default);
    Task UploadFeedbackAttachmentAsync(RalvaNoSession session, string ticketId,
        byte[] pngBytes, CancellationToken ct = default);

    // ---------- licensing: seats + usage ----------
    Task<DeviceActivation> ActivateDeviceAsync(RalvaNoSession session,
        string? label = null, string? os = null, CancellationToken ct = default);
    /// <summary>
    /// Deactivation takes only the session; no device id is passed by the caller.
    /// </summary>
    Task DeactivateDeviceAsync(RalvaNoSession session, CancellationToken ct = default);

    /// <summary>
    /// A UsageSessionInfo starts with a HeartbeatIntervalSeconds of 300 unless that value is
    /// assigned.
    /// </summary>
    Task<UsageSessionInfo> StartUsageSessionAsync(RalvaNoSession session,
        CancellationToken ct = default);
    Task HeartbeatUsageSessionAsync(RalvaNoSession session, string sessionId,
        CancellationToken ct = default);
    Task EndUsageSessionAsync(RalvaNoSession session, string sessionId,
        CancellationToken ct = default);
}
