/*
 * Gathers a wiki article's approvers, editors and author into display strings.
 */
namespace RalvaNo.Models;

public sealed class WikiCredits
{
    public List<WikiCredit> Approvers { get; set; } = new();
    public List<WikiCredit> Editors { get; set; } = new();
    public string? Author { get; set; }
    public string? AuthorCompany { get; set; }

    public bool HasApprovers => Approvers.Count > 0;
    public bool HasEditors => Editors.Count > 0;

    /// <summary>
    /// With a company it gives "Author · Company", which becomes " · Company" when Author is null.
    /// Without a company it gives Author or an empty string.
    /// </summary>
    public string AuthorLine =>
        string.IsNullOrEmpty(AuthorCompany) ? Author ?? "" : $"{Author} · {AuthorCompany}";

    public string ApproverNames => string.Join(", ", Approvers.Select(a => a.Name));
    public string EditorNames => string.Join(", ", Editors.Select(e => e.Name));
}
