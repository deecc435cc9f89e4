namespace RalvaNo.Models;

/// <summary>
/// One script of the script library. ScriptBody travels only from the server to the script
/// cache; the persisted catalogue holds the metadata alone.
/// </summary>
public sealed class ScriptTool
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Command { get; set; }
    public string? FileName { get; set; }
    public List<string> Steps { get; set; } = new();
    public string? ScriptBody { get; set; }
    public string? Sha256 { get; set; }
    public int Version { get; set; } = 1;
}
