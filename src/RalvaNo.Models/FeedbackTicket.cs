/*
 * A feedback ticket with display labels derived from its kind, status and staff reply.
 */
namespace RalvaNo.Models;

public sealed class FeedbackTicket
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = RalvaNo.Models.FeedbackKinds.Question;
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Status { get; set; } = "open";
    public string? StaffReply { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Any kind other than bug or wish, including unknown ones, shows as Question.
    /// </summary>
    public string KindLabel => Kind switch
    {
        RalvaNo.Models.FeedbackKinds.Bug => "Bug",
        RalvaNo.Models.FeedbackKinds.Wish => "Wish",
        _ => "Question"
    };

    /// <summary>
    /// For example "in_progress" becomes "IN PROGRESS".
    /// </summary>
    public string StatusLabel => Status.Replace('_', ' ').ToUpperInvariant();

    public bool HasReply => !string.IsNullOrWhiteSpace(StaffReply);
}
