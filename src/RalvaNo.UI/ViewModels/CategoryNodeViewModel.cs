/*
 * Builds one node of a category tree for binding. Nodes come from the AssetCategory model through
 * recursive FromModel calls. Each node tracks its own expanded and selected state.
 */
using System.Collections.ObjectModel;
using RalvaNo.Models;
using RalvaNo.UI.Mvvm;

namespace RalvaNo.UI.ViewModels;

/// <summary>A node in the library's category tree.</summary>
public sealed class CategoryNodeViewModel : ViewModelBase
{
    private bool _isExpanded;
    private bool _isSelected;

    /// <summary>
    /// The id and icon are optional, so a node can exist without a backing category.
    /// </summary>
    public CategoryNodeViewModel(string name, CategoryNodeKind kind, string? id = null, string? icon = null)
    {
        Name = name;
        Kind = kind;
        Id = id;
        Icon = icon;
    }

    public string Name { get; }
    public CategoryNodeKind Kind { get; }
    public string? Id { get; }
    public string? Icon { get; }
    /// <summary>
    /// Observable, so children added after binding appear in the tree.
    /// </summary>
    public ObservableCollection<CategoryNodeViewModel> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Recurses through the whole subtree, marking every node as a Category and copying its id and
    /// icon.
    /// </summary>
    public static CategoryNodeViewModel FromModel(AssetCategory c)
    {
        var node = new CategoryNodeViewModel(c.Name, CategoryNodeKind.Category, c.Id, c.Icon);
        foreach (var child in c.Children)
            node.Children.Add(FromModel(child));
        return node;
    }
}
