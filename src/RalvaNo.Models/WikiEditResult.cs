namespace RalvaNo.Models;

public sealed class WikiEditResult
{
    /// <summary>
    /// The revision number after the edit.
    /// </summary>
    public int Revision { get; set; }

    /// <summary>An edit reopens the article for review: earlier approvals stop counting.</summary>
    public bool VotesReset { get; set; }

    public string? Message { get; set; }
}
