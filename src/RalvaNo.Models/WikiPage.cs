/*
 * A wiki article with its text, up to two images and its review state, including approval counts,
 * revision and per-reader flags.
 */
namespace RalvaNo.Models;

public sealed class WikiPage
{
    public string Id { get; set; } = "";
    public string Discipline { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Slug { get; set; }
    public string? Summary { get; set; }
    public string? Body { get; set; }
    public string? ImageUrl { get; set; }
    public string? Image2Url { get; set; }
    public string? ImageCaption { get; set; }
    public string? Image2Caption { get; set; }

    /// <summary>
    /// True when Image2Url is non-empty; the first image has no such flag.
    /// </summary>
    public bool HasImage2 => !string.IsNullOrEmpty(Image2Url);
    public string Status { get; set; } = "published";
    /// <summary>
    /// Defaults to three, and ApprovalProgress shows the count against it, for example "1/3
    /// approvals".
    /// </summary>
    public int ApprovalsNeeded { get; set; } = 3;
    public int Approvals { get; set; }
    public int Rejections { get; set; }
    public int Revision { get; set; } = 1;
    public bool IsMine { get; set; }
    public bool CanReview { get; set; }
    public string? AuthorName { get; set; }
    public WikiCredits? Credits { get; set; }
    public int DisplayOrder { get; set; }

    public string ApprovalProgress => $"{Approvals}/{ApprovalsNeeded} approvals";
}
