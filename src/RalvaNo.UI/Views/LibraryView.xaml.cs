/*
 * Forwards tree selection and overlay clicks from the view to the LibraryViewModel held in
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalvaNo.UI.ViewModels;

namespace RalvaNo.UI.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }

    public LibraryView(LibraryViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (DataContext is LibraryViewModel vm && e.NewValue is CategoryNodeViewModel node)
        {
            // The task is discarded, so the handler returns without waiting for the category to
            // load.
            _ = vm.SelectCategoryAsync(node);
        }
    }

    private void FeedbackOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Closes feedback only when the click lands on the overlay itself, not on any element
        // inside it.
        if (ReferenceEquals(e.OriginalSource, sender) && DataContext is LibraryViewModel vm)
        {
            vm.IsFeedbackOpen = false;
        }
    }
}
