/*
 * Summarizes library changes since the last visit, covering changed assets, new wiki articles and
 * the review queue, with flags derived from the counts.
 */
namespace RalvaNo.Models;

public sealed class LibraryUpdates
{
    public List<LibraryUpdateItem> Assets { get; set; } = new();
    /// <summary>
    /// Set by the caller rather than taken from Assets.Count, and TotalCount and HasUpdates build
    /// on it.
    /// </summary>
    public int Count { get; set; }
    public int NewCount { get; set; }
    public int UpdatedCount { get; set; }
    public int WikiNewCount { get; set; }
    public int ReviewQueueCount { get; set; }
    public int PendingTotal { get; set; }
    public DateTimeOffset? ServerTime { get; set; }
    public bool Truncated { get; set; }

    /// <summary>Asset + article changes since the last visit.</summary>
    public int TotalCount => Count + WikiNewCount;
    /// <summary>
    /// For example Count 2 and WikiNewCount 1 give TotalCount 3, so HasUpdates is true.
    /// </summary>
    public bool HasUpdates => TotalCount > 0;
    public bool HasReviewQueue => ReviewQueueCount > 0;
}

public sealed class LibraryUpdateItem
{
    public string Id { get; set; } = "";
    public string Slug { get; set; }
    public string Name { get; set; } = "";
    public string? Discipline { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTimeOffset? ChangedAt { get; set; }
    public bool IsNew { get; set; }
    public string? FormatVersion { get; set; }
}
