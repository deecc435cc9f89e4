/*
 * One page of assets, with the limit and offset that selected it.
 */
namespace RalvaNo.Models;

public sealed class AssetListResult
{
    public List<Asset> Assets { get; set; } = new();
    public int Limit { get; set; }
    public int Offset { get; set; }
    public int Count { get; set; }
}
