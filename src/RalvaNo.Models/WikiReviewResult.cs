/*
 * Review outcome: a status that starts as pending, plus approval, rejection and remaining counts.
 */
namespace RalvaNo.Models;

public sealed class WikiReviewResult
{
    public string Status { get; set; } = "pending";
    public int Approvals { get; set; }
    public int Rejections { get; set; }
    public int Remaining { get; set; }
}
