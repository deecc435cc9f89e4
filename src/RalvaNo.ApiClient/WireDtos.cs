/*
 * Defines the snake_case JSON shapes exchanged with the catalogue service through System.Text.Json
 * JsonPropertyName attributes, plus the Mappers extension methods that turn each shape into its
 * model type. Most wire fields are nullable strings or numbers, and collection properties start as
 * empty lists when their key is absent. The ToModel methods then supply fallbacks such as
 * "AUTOCAD", "DWG_BLOCK", version "1" and default statuses. They also parse date strings to null
 * on failure and flatten insertion_metadata JsonElement values into plain .NET objects.
 * DeviceActivation and UsageSessionInfo are public and carry no JSON attributes, unlike the
 * internal DTOs around them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaNo.Models;

namespace RalvaNo.ApiClient;

// ---------- wire DTOs (snake_case JSON) ----------
internal sealed class AssetDetailResponse
{
    /// <summary>
    /// The initializers mean that a missing "asset" or "formats" key still leaves non-null values
    /// after deserialization.
    /// </summary>
    [JsonPropertyName("asset")] public AssetListItemDto Asset { get; set; } = new();
    [JsonPropertyName("formats")] public List<FormatDto> Formats { get; set; } = new();
}
/// <summary>
/// Holds the asset id together with its list of formats.
/// </summary>
internal sealed class FormatsResponse
{
    [JsonPropertyName("asset_id")] public string AssetId { get; set; } = "";
    [JsonPropertyName("formats")] public List<FormatDto> Formats { get; set; } = new();
}
internal sealed class FormatDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("format_type")] public string? FormatType { get; set; }
    [JsonPropertyName("file_extension")] public string? FileExtension { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("units")] public string? Units { get; set; }
    [JsonPropertyName("recommended_layer")] public string? RecommendedLayer { get; set; }
    /// <summary>
    /// When is_default is absent it reads as false.
    /// </summary>
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
    [JsonPropertyName("checksum")] public string? Checksum { get; set; }
    /// <summary>
    /// The file size is a nullable long, so a missing size stays distinct from a size of zero.
    /// </summary>
    [JsonPropertyName("file_size")] public long? FileSize { get; set; }
    /// <summary>
    /// Values are kept as raw JsonElement because their shapes vary. Flatten converts them to
    /// strings, numbers, booleans, lists and dictionaries during mapping.
    /// </summary>
    [JsonPropertyName("insertion_metadata")]
    public Dictionary<string, JsonElement>? InsertionMetadata { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}
internal sealed class DownloadTokenDto
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// The expires_in value is copied as is, while the expires_at text is parsed later by ParseDate
    /// and becomes null if it does not parse.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("checksum")] public string? Checksum { get; set; }
    [JsonPropertyName("file_size")] public long? FileSize { get; set; }
    [JsonPropertyName("file_extension")] public string? FileExtension { get; set; }
    [JsonPropertyName("units")] public string? Units { get; set; }
    [JsonPropertyName("recommended_layer")] public string? RecommendedLayer { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("insertion_metadata")]
    public Dictionary<string, JsonElement>? InsertionMetadata { get; set; }
}
internal sealed class FeedbackSubmitResponse
{
    [JsonPropertyName("ticket")] public FeedbackTicketDto? Ticket { get; set; }
}
internal sealed class FeedbackListResponse
{
    [JsonPropertyName("tickets")] public List<FeedbackTicketDto> Tickets { get; set; } = new();
}
internal sealed class FeedbackTicketDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("subject")] public string? Subject { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("staff_reply")] public string? StaffReply { get; set; }
    /// <summary>
    /// The creation time stays text here; ParseDate turns it into a DateTimeOffset, or into null,
    /// during mapping.
    /// </summary>
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}
internal sealed class WikiListResponse
{
    [JsonPropertyName("pages")] public List<WikiPageDto> Pages { get; set; } = new();
}
internal sealed class WikiDetailResponse
{
    [JsonPropertyName("page")] public WikiPageDto? Page { get; set; }
}
internal sealed class WikiPageDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("discipline")] public string? Discipline { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("slug")] public string? Slug { get; set; }
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("image2_url")] public string? Image2Url { get; set; }
    [JsonPropertyName("image_caption")] public string? ImageCaption { get; set; }
    [JsonPropertyName("image2_caption")] public string? Image2Caption { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("approvals")] public int Approvals { get; set; }
    /// <summary>
    /// The value 3 applies only when the key is absent. ToModel also replaces an explicit 0 or a
    /// negative number with 3.
    /// </summary>
    [JsonPropertyName("approvals_needed")] public int ApprovalsNeeded { get; set; } = 3;
    [JsonPropertyName("rejections")] public int Rejections { get; set; }
    /// <summary>
    /// The value 1 applies only when the key is absent. An explicit 0 is passed through unchanged
    /// by ToModel.
    /// </summary>
    [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
    [JsonPropertyName("is_mine")] public bool IsMine { get; set; }
    [JsonPropertyName("can_review")] public bool CanReview { get; set; }
    [JsonPropertyName("author_name")] public string? AuthorName { get; set; }
    [JsonPropertyName("credits")] public WikiCreditsDto? Credits { get; set; }
    [JsonPropertyName("display_order")] public int DisplayOrder { get; set; }
}
internal sealed class WikiCreditsDto
{
    [JsonPropertyName("author")] public string? Author { get; set; }
    [JsonPropertyName("author_company")] public string? AuthorCompany { get; set; }
    /// <summary>
    /// Both lists default to empty, and WikiCreditsDto.ToModel enumerates them directly.
    /// </summary>
    [JsonPropertyName("approvers")] public List<WikiCreditDto> Approvers { get; set; } = new();
    [JsonPropertyName("editors")] public List<WikiCreditDto> Editors { get; set; } = new();
}
internal sealed class WikiCreditDto
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("fields")] public string? Fields { get; set; }
    /// <summary>
    /// The credit timestamp is text that is parsed by ParseDate.
    /// </summary>
    [JsonPropertyName("at")] public string? At { get; set; }
}
internal sealed class WikiSubmitResponse
{
    [JsonPropertyName("page")] public WikiPageDto? Page { get; set; }
}
internal sealed class WikiReviewResponse
{
    [JsonPropertyName("approvals")] public int Approvals { get; set; }
    [JsonPropertyName("rejections")] public int Rejections { get; set; }
    [JsonPropertyName("remaining")] public int Remaining { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}
internal sealed class WikiEditResponse
{
    [JsonPropertyName("revision")] public int Revision { get; set; }
    /// <summary>
    /// This reports whether the edit cleared existing votes, alongside the new revision number.
    /// </summary>
    [JsonPropertyName("votes_reset")] public bool VotesReset { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
internal sealed class WikiProfileResponse
{
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("company")] public string? Company { get; set; }
    /// <summary>
    /// This distinguishes a profile that has been saved from one whose fields are simply null.
    /// </summary>
    [JsonPropertyName("is_set")] public bool IsSet { get; set; }
}
internal sealed class BrandingDto
{
    [JsonPropertyName("logo_url")] public string? LogoUrl { get; set; }
    [JsonPropertyName("header_logo_url")] public string? HeaderLogoUrl { get; set; }
    [JsonPropertyName("splash_url")] public string? SplashUrl { get; set; }
    [JsonPropertyName("tagline")] public string? Tagline { get; set; }
    [JsonPropertyName("accent_color")] public string? AccentColor { get; set; }
}
internal sealed class ErrorDto
{
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
}

/// <summary>
/// The counts are nullable, so a reply without seat numbers leaves them null rather than zero.
/// </summary>
public sealed class DeviceActivation
{
    public bool Activated { get; set; }
    public string? DeviceId { get; set; }
    public int? DevicesUsed { get; set; }
    public int? MaxDevices { get; set; }
}

public sealed class UsageSessionInfo
{
    public string SessionId { get; set; } = "";
    /// <summary>
    /// The value 300 holds until it is assigned. The wire value in
    /// UsageSessionDto.HeartbeatIntervalSec is nullable.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 300;
}
internal sealed class DeviceActivationDto
{
    [JsonPropertyName("activated")] public bool Activated { get; set; }
    [JsonPropertyName("deactivated")] public bool Deactivated { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("devices_used")] public int? DevicesUsed { get; set; }
    [JsonPropertyName("max_devices")] public int? MaxDevices { get; set; }
}
internal sealed class UsageSessionDto
{
    [JsonPropertyName("session_id")] public string? SessionId { get; set; }
    /// <summary>
    /// This value is nullable, so an absent interval can be told apart from zero.
    /// </summary>
    [JsonPropertyName("heartbeat_interval_sec")] public int? HeartbeatIntervalSec { get; set; }
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("ended")] public bool Ended { get; set; }
    [JsonPropertyName("duration_seconds")] public int? DurationSeconds { get; set; }
}

/// <summary>
/// Each ToModel overload builds a new model from one DTO type, and overloads chain for nested
/// objects.
/// </summary>
internal static class Mappers
{
    /// <summary>
    /// Each child is mapped by this same method, so the whole subtree is copied recursively and in
    /// order. A null Children list adds no children.
    /// </summary>
    internal static AssetCategory ToModel(this CategoryDto d)
    {
        var c = new AssetCategory
        {
            Id = d.Id, ParentId = d.ParentId, Name = d.Name, Slug = d.Slug,
            Icon = d.Icon, DisplayOrder = d.DisplayOrder,
        };
        if (d.Children != null)
            foreach (var child in d.Children)
                c.Children.Add(child.ToModel());
        return c;
    }

    /// <summary>
    /// A null platform, format type, version or status is replaced, giving for example "AUTOCAD",
    /// "DWG_BLOCK", "1" and "active". FileExtension, Units and Checksum stay null.
    /// </summary>
    internal static AssetFormat ToModel(this FormatDto d) => new()
    {
        Id = d.Id,
        Platform = d.Platform ?? "AUTOCAD",
        FormatType = d.FormatType ?? "DWG_BLOCK",
        FileExtension = d.FileExtension,
        Version = d.Version ?? "1",
        Units = d.Units,
        RecommendedLayer = d.RecommendedLayer,
        IsDefault = d.IsDefault,
        Checksum = d.Checksum,
        FileSize = d.FileSize,
        InsertionMetadata = Flatten(d.InsertionMetadata),
        Status = d.Status ?? "active",
    };

    /// <summary>
    /// Null tags become an empty array and a null access tier becomes "free". DefaultFormat is
    /// mapped only when present, through the FormatDto overload.
    /// </summary>
    internal static Asset ToModel(this AssetListItemDto d) => new()
    {
        Id = d.Id, Name = d.Name, Slug = d.Slug, Description = d.Description,
        Tags = d.Tags ?? Array.Empty<string>(),
        Discipline = d.Discipline,
        Manufacturer = d.Manufacturer,
        AccessTier = d.AccessTier ?? "free",
        ThumbnailUrl = d.ThumbnailUrl,
        PreviewModelUrl = d.PreviewModelUrl,
        DefaultFormat = d.DefaultFormat?.ToModel(),
        FormatCount = d.FormatCount,
        UpdatedAt = ParseDate(d.UpdatedAt),
    };

    /// <summary>
    /// ExpiresIn is copied unchanged while ExpiresAt may become null on bad text, so callers can
    /// still use the relative expiry. A missing version becomes "1".
    /// </summary>
    internal static DownloadToken ToModel(this DownloadTokenDto d) => new()
    {
        Url = d.Url,
        ExpiresIn = d.ExpiresIn,
        ExpiresAt = ParseDate(d.ExpiresAt),
        Checksum = d.Checksum,
        FileSize = d.FileSize,
        FileExtension = d.FileExtension,
        Units = d.Units,
        RecommendedLayer = d.RecommendedLayer,
        Version = d.Version ?? "1",
        InsertionMetadata = Flatten(d.InsertionMetadata),
    };

    /// <summary>
    /// Missing text falls back as follows: kind becomes "question", status becomes "open", and
    /// subject and body become empty strings. StaffReply stays null.
    /// </summary>
    internal static FeedbackTicket ToModel(this FeedbackTicketDto d) => new()
    {
        Id = d.Id,
        Kind = d.Kind ?? "question",
        Subject = d.Subject ?? "",
        Body = d.Body ?? "",
        Status = d.Status ?? "open",
        StaffReply = d.StaffReply,
        CreatedAt = ParseDate(d.CreatedAt),
    };

    /// <summary>
    /// Only Discipline, Title and Status get fallbacks, with "published" used for status. Credits
    /// are mapped only when present.
    /// </summary>
    internal static WikiPage ToModel(this WikiPageDto d) => new()
    {
        Id = d.Id,
        Discipline = d.Discipline ?? "",
        Title = d.Title ?? "",
        Slug = d.Slug,
        Summary = d.Summary,
        Body = d.Body,
        ImageUrl = d.ImageUrl,
        Image2Url = d.Image2Url,
        ImageCaption = d.ImageCaption,
        Image2Caption = d.Image2Caption,
        Status = d.Status ?? "published",
        Approvals = d.Approvals,
        Rejections = d.Rejections,
        ApprovalsNeeded = d.ApprovalsNeeded <= 0 ? 3 : d.ApprovalsNeeded,
        Revision = d.Revision,
        IsMine = d.IsMine,
        CanReview = d.CanReview,
        AuthorName = d.AuthorName,
        Credits = d.Credits?.ToModel(),
        DisplayOrder = d.DisplayOrder,
    };

    /// <summary>
    /// Approvers and editors are mapped in the order the server sent them.
    /// </summary>
    internal static WikiCredits ToModel(this WikiCreditsDto d) => new()
    {
        Author = d.Author,
        AuthorCompany = d.AuthorCompany,
        Approvers = d.Approvers.Select(a => a.ToModel()).ToList(),
        Editors = d.Editors.Select(e => e.ToModel()).ToList(),
    };

    /// <summary>
    /// An unnamed credit is shown as "RalvaNo Member".
    /// </summary>
    internal static WikiCredit ToModel(this WikiCreditDto d) => new()
    {
        Name = d.Name ?? "RalvaNo Member",
        Comment = d.Comment,
        Fields = d.Fields,
        At = ParseDate(d.At),
    };

    internal static Branding ToModel(this BrandingDto d) => new()
    {
        LogoUrl = d.LogoUrl,
        HeaderLogoUrl = d.HeaderLogoUrl,
        SplashUrl = d.SplashUrl,
        Tagline = d.Tagline,
        AccentColor = d.AccentColor,
    };

    internal static LibraryUpdateItem ToModel(this UpdateItemDto d) => new()
    {
        Id = d.Id,
        Name = d.Name,
        Slug = d.Slug,
        Discipline = d.Discipline,
        ThumbnailUrl = d.ThumbnailUrl,
        ChangedAt = ParseDate(d.ChangedAt),
        IsNew = d.IsNew,
        FormatVersion = d.FormatVersion,
    };

    /// <summary>
    /// A null category, summary or description becomes an empty string, and null steps become a new
    /// empty list. ScriptBody and Sha256 are copied unchanged.
    /// </summary>
    internal static ScriptTool ToModel(this ScriptToolDto d) => new()
    {
        Id = d.Id, Name = d.Name, Category = d.Category ?? "",
        Summary = d.Summary ?? "", Description = d.Description ?? "",
        Command = d.Command, FileName = d.FileName,
        Steps = d.Steps ?? new List<string>(), ScriptBody = d.ScriptBody,
        Sha256 = d.Sha256, Version = d.Version,
    };

    /// <summary>
    /// The scalar counts and the Truncated flag are copied first, ServerTime is parsed, and then
    /// each update item is mapped and appended in server order.
    /// </summary>
    internal static LibraryUpdates ToModel(this LibraryUpdatesResponse d)
    {
        var u = new LibraryUpdates
        {
            Count = d.Count, NewCount = d.NewCount, UpdatedCount = d.UpdatedCount,
            WikiNewCount = d.WikiNewCount, ReviewQueueCount = d.ReviewQueueCount,
            PendingTotal = d.PendingTotal, ServerTime = ParseDate(d.ServerTime),
            Truncated = d.Truncated,
        };
        foreach (var a in d.Assets) u.Assets.Add(a.ToModel());
        return u;
    }

    /// <summary>
    /// The parse uses the invariant culture, so results do not depend on machine settings.
    /// AssumeUniversal treats text without an offset as UTC. Null, empty or unparseable text yields
    /// null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) =>
        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var v) ? v : null;

    /// <summary>
    /// A null source gives null, not an empty dictionary. Otherwise each key is copied and its
    /// value is converted by Unwrap, with the dictionary pre-sized to the source count.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? Flatten(Dictionary<string, JsonElement>? src)
    {
        if (src is null) return null;
        var dict = new Dictionary<string, object>(src.Count);
        foreach (var kv in src) dict[kv.Key] = Unwrap(kv.Value);
        return dict;
    }

    /// <summary>
    /// The conversion recurses into arrays and objects, so nested metadata becomes
    /// List&lt;object?&gt; and Dictionary&lt;string, object?&gt; trees of plain values.
    /// </summary>
    private static object? Unwrap(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? (object)l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        JsonValueKind.Array => e.EnumerateArray().Select(Unwrap).ToList(),
        JsonValueKind.Object => e.EnumerateObject()
            .Aggregate(new Dictionary<string, object?>(), (d, p) => { d[p.Name] = Unwrap(p.Value); return d; }),
        _ => e.ToString(),
    };
}
