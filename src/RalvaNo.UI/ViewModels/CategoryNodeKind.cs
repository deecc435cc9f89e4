namespace RalvaNo.UI.ViewModels;

/// <summary>What a node of the library's tree lists.</summary>
public enum CategoryNodeKind
{
    /// <summary>A catalogue category, listed by its id.</summary>
    Category,
    /// <summary>Every asset.</summary>
    All,
    Favorites,
    Recent,
}
