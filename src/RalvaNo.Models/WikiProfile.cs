/*
 * A display name and optional company, plus whether the profile is set.
 */
namespace RalvaNo.Models;

public sealed class WikiProfile
{
    public string DisplayName { get; set; } = "";
    public string? Company { get; set; }
    public bool IsSet { get; set; }
}
