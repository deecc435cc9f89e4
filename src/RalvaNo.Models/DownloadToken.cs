/*
 * Holds a download URL, its lifetime and the file details for checking and placing the file.
 */
namespace RalvaNo.Models;

public sealed class DownloadToken
{
    public string Url { get; set; } = "";
    public string Version { get; set; } = "1";
    /// <summary>
    /// Nothing here keeps ExpiresIn and ExpiresAt in step.
    /// </summary>
    public int ExpiresIn { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? Checksum { get; set; }
    public long? FileSize { get; set; }
    public string? FileExtension { get; set; }
    public string? Units { get; set; }
    public string? RecommendedLayer { get; set; }
    public IReadOnlyDictionary<string, object?>? InsertionMetadata { get; set; }
}
