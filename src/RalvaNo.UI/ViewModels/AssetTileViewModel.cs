/*
 * Wraps one Asset as a grid card and derives display labels from it, with most labels showing "—"
 * when a field is blank. Nearly every property is computed from the Asset on each read, so nothing
 * caches stale text. ApplyDetail copies the formats and preview URL from a fuller Asset into the
 * wrapped one, reads a model name from the format metadata, and then calls Raise for each derived
 * property that depends on those fields. The favorite flag is the only state held here that can
 * change through a setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalvaNo.Models;
using RalvaNo.UI.Mvvm;

namespace RalvaNo.UI.ViewModels;

/// <summary>One asset card in the grid.</summary>
public sealed class AssetTileViewModel : ViewModelBase
{
    private bool _isFavorite;
    private string? _model;

    public AssetTileViewModel(Asset asset, bool isFavorite)
    {
        Asset = asset;
        _isFavorite = isFavorite;
    }

    public Asset Asset { get; }

    public string Id => Asset.Id;
    public string Name => Asset.Name;
    public string Description => Asset.Description;
    public string ThumbnailUrl => Asset.ThumbnailUrl;
    /// <summary>
    /// Null rather than an empty key when the asset has no Id.
    /// </summary>
    public string? ThumbnailCacheKey => string.IsNullOrEmpty(Asset.Id) ? null : Asset.Id;
    public string? PreviewModelUrl => Asset.PreviewModelUrl;

    /// <summary>
    /// True when the preview URL has any non-whitespace text; Show2D is simply its negation.
    /// </summary>
    public bool Is3D => !string.IsNullOrWhiteSpace(Asset.PreviewModelUrl);
    public bool Show2D => !Is3D;

    public string AccessTier => Asset.AccessTier;
    /// <summary>
    /// Any tier other than exactly "free" counts as premium, and the comparison is case-sensitive.
    /// </summary>
    public bool IsPremium => Asset.AccessTier != "free";
    /// <summary>
    /// A free asset gets an empty badge, and a tier of "pro" gives "PRO".
    /// </summary>
    public string TierBadge => Asset.AccessTier == "free" ? "" : Asset.AccessTier.ToUpperInvariant();

    public string? DefaultFormatLabel =>
        Asset.DefaultFormat is null ? null : Asset.DefaultFormat.FormatType + " (" + Asset.DefaultFormat.FileExtension + ")";

    public bool IsFavorite
    {
        get => _isFavorite;
        set => Set(ref _isFavorite, value);
    }

    public string FileFormatLabel
    {
        get
        {
            var fmt = Asset.DefaultFormat;
            if (fmt is null) return "—";
            var ext = (fmt.FileExtension ?? "").ToUpperInvariant();
            // An extension of "dwg" with a type of "Block" gives "DWG · Block"; a blank extension
            // leaves just the type.
            return string.IsNullOrEmpty(ext) ? fmt.FormatType : $"{ext} · {fmt.FormatType}";
        }
    }

    public string Dimensions
    {
        get
        {
            // Guesses the dimensions from text alone, without using Is3D: a name "Chair 3D"
            // lowercases to contain "3d" and returns "3D".
            var hay = (Asset.Name + " " + string.Join(" ", Asset.Tags) + " " + Asset.Discipline).ToLowerInvariant();
            return hay.Contains("3d") ? "3D" : "2D";
        }
    }

    public string Brand => !string.IsNullOrWhiteSpace(Asset.Manufacturer) ? Asset.Manufacturer : "—";
    public string ModelLabel => !string.IsNullOrWhiteSpace(_model) ? _model! : "—";

    public void ApplyDetail(Asset full)
    {
        // Replaces the list in place on the shared Asset, so other holders of the same Asset also
        // see the new formats.
        Asset.Formats.Clear();
        Asset.Formats.AddRange(full.Formats);
        Asset.PreviewModelUrl = full.PreviewModelUrl;

        // Takes the metadata of the format flagged as default, or of the first format when none is
        // flagged. If there is no "block_name" entry, the earlier model value is kept.
        var meta = full.Formats.FirstOrDefault(f => f.IsDefault)?.InsertionMetadata
                   ?? full.Formats.FirstOrDefault()?.InsertionMetadata;
        if (meta is not null && meta.TryGetValue("block_name", out var bn) && bn is not null)
            _model = bn.ToString();

        // These getters derive from fields changed above, so they are announced explicitly.
        Raise(nameof(ModelLabel));
        Raise(nameof(FileFormatLabel));
        Raise(nameof(FormatsLabel));
        Raise(nameof(PreviewModelUrl));
        Raise(nameof(Is3D));
        Raise(nameof(Show2D));
        Raise(nameof(Dimensions));
    }

    public string DisciplineLabel => !string.IsNullOrWhiteSpace(Asset.Discipline) ? Asset.Discipline! : "—";
    public string UnitsLabel => !string.IsNullOrWhiteSpace(Asset.DefaultFormat?.Units) ? Asset.DefaultFormat!.Units! : "—";
    public string AccessLabel => Asset.AccessTier.ToUpperInvariant();
    public string DescriptionText => !string.IsNullOrWhiteSpace(Asset.Description) ? Asset.Description! : "—";
    public string TagsLabel => Asset.Tags is null || Asset.Tags.Length == 0 ? "—" : string.Join(", ", Asset.Tags);
    /// <summary>
    /// Never shows less than one, so a FormatCount of 0 displays "1".
    /// </summary>
    public string FormatsLabel => (Asset.FormatCount > 0 ? Asset.FormatCount : 1).ToString();
}
