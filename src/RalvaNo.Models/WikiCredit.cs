/*
 * One contributor credit on a wiki article, with display text derived from its fields.
 */
namespace RalvaNo.Models;

public sealed class WikiCredit
{
    public string Name { get; set; } = "";
    public string? Comment { get; set; }
    public string? Fields { get; set; }
    public DateTimeOffset? At { get; set; }

    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
    /// <summary>
    /// Converted to local time and formatted as day, short month name and year; empty when At is
    /// null.
    /// </summary>
    public string DateLabel => At is { } d ? d.ToLocalTime().ToString("d MMM yyyy") : "";

    /// «edited the description» — what an edit credit says it is.
    public string EditLabel =>
        string.IsNullOrEmpty(Fields) ? "edited this article" : $"edited the {Fields}";
}
