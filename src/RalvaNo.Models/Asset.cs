/*
 * Plain data holders for a library asset, the per-platform file formats it comes in, and branding
 * values. They hold no logic of their own, so any rule about which values are valid belongs to
 * whatever code fills or reads them.
 */
namespace RalvaNo.Models;

public sealed class Asset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? Description { get; set; }
    public string? Discipline { get; set; }
    public string? Manufacturer { get; set; }
    public string[] Tags { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to AccessTiers.Free. The value is plain text, so nothing here limits it to the tier
    /// constants.
    /// </summary>
    public string AccessTier { get; set; } = AccessTiers.Free;
    public string? ThumbnailUrl { get; set; }
    public string? PreviewModelUrl { get; set; }
    public AssetFormat? DefaultFormat { get; set; }
    public List<AssetFormat> Formats { get; set; } = new();
    /// <summary>
    /// Set independently of Formats, and nothing here keeps the two equal.
    /// </summary>
    public int FormatCount { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class AssetFormat
{
    public string Id { get; set; } = "";
    /// <summary>
    /// With both defaults an unset format reads as an AUTOCAD platform paired with a DWG_BLOCK
    /// format type.
    /// </summary>
    public string Platform { get; set; } = RalvaNo.Models.Platforms.AutoCad;
    public string FormatType { get; set; } = RalvaNo.Models.FormatTypes.DwgBlock;
    public string? FileExtension { get; set; }
    public string? Units { get; set; }
    public string? RecommendedLayer { get; set; }
    public bool IsDefault { get; set; }
    public string Version { get; set; } = "1";
    public string Status { get; set; } = "active";
    public string? Checksum { get; set; }
    public long? FileSize { get; set; }
    public IReadOnlyDictionary<string, object?>? InsertionMetadata { get; set; }
}

public sealed class Branding
{
    public string? LogoUrl { get; set; }
    public string? HeaderLogoUrl { get; set; }
    public string? SplashUrl { get; set; }
    public string? Tagline { get; set; }
    public string? AccentColor { get; set; }
}
