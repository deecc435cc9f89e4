namespace RalvaNo.Models;

/// <summary>
/// One node of the catalogue's category tree. Children is settable so a cached tree reads back
/// from JSON.
/// </summary>
public sealed class AssetCategory
{
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
    public List<AssetCategory> Children { get; set; } = new();
}
