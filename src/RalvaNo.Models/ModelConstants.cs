/*
 * String constants for format types, feedback kinds, access tiers and platforms, which the model
 * classes use as defaults. Comparisons against them are exact, case-sensitive string matches.
 */
namespace RalvaNo.Models;

/// <summary>
/// Uppercase codes; AssetFormat.FormatType defaults to DwgBlock.
/// </summary>
public static class FormatTypes
{
    public const string DwgBlock = "DWG_BLOCK";
    public const string DwgDetail = "DWG_DETAIL";
    public const string GsmObject = "GSM_OBJECT";
    public const string RfaFamily = "RFA_FAMILY";
    public const string IfcObject = "IFC_OBJECT";
    public const string SkpComponent = "SKP_COMPONENT";
    public const string RhinoObject = "RHINO_OBJECT";
    public const string HatchPattern = "HATCH_PATTERN";
    public const string Linetype = "LINETYPE";
    public const string TitleBlock = "TITLE_BLOCK";
    public const string Template = "TEMPLATE";
    public const string Material = "MATERIAL";
    public const string ManufacturerObject = "MANUFACTURER_OBJECT";
}

public static class FeedbackKinds
{
    /// <summary>
    /// Lowercase values. FeedbackTicket.KindLabel matches Kind against Bug and Wish exactly, so
    /// "Bug" in another case shows as Question.
    /// </summary>
    public const string Bug = "bug";
    public const string Wish = "wish";
    public const string Question = "question";
}

public static class AccessTiers
{
    /// <summary>
    /// Lowercase, unlike the uppercase platform and format codes. Asset.AccessTier defaults to
    /// Free.
    /// </summary>
    public const string Free = "free";
    public const string Pro = "pro";
    public const string Enterprise = "enterprise";
}

public static class Platforms
{
    /// <summary>
    /// AssetFormat.Platform defaults to AutoCad.
    /// </summary>
    public const string AutoCad = "AUTOCAD";
    public const string BricsCad = "BRICSCAD";
    public const string DraftSight = "DRAFTSIGHT";
    public const string ZwCad = "ZWCAD";
    public const string GstarCad = "GSTARCAD";
    public const string Archicad = "ARCHICAD";
    public const string Revit = "REVIT";
    public const string SketchUp = "SKETCHUP";
    public const string Rhino = "RHINO";
    public const string Ifc = "IFC";
    public const string Generic = "GENERIC";
}
