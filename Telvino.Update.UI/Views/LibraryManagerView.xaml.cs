/*
 * Code-behind for a dialog whose tree of family items can be bulk-checked or unchecked through
 * Select All and Undo commands. Each command is enabled only when at least one top-level item
 * would change state. Closing the window resets the view model's family tree unless the static
 * `IsSynchronizing` flag on `LibraryManagerViewModel` is set.
 */
using Telvino.Update.UI.ViewModels;
using Telvino.Update.UI.Views.Utility;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvino.Update.UI.Views;

public partial class LibraryManagerView : Window, IClosable
{
    #region Constructors

    public LibraryManagerView()
    {
        InitializeComponent();
        tree.Focus();

        // Deferred to `SourceInitialized`, the first point at which a WPF window has its native
        // window handle.
        SourceInitialized += (x, y) =>
        {
            this.HideMinimizeAndMaximizeButtons();
        };
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Enabled as soon as any top-level item is unchecked or indeterminate (null), so an
    /// all-checked or empty tree disables Select All.
    /// </summary>
    private void SelectAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        ItemCollection? items = tree?.Items;
        if (items is not null)
        {
            foreach (Models.FamilyTreeViewItem item in items)
            {
                if (item.IsChecked is false or null)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        e.CanExecute = false;
    }

    /// <summary>
    /// Enabled when any top-level item is checked or indeterminate, the mirror of the Select All
    /// rule.
    /// </summary>
    void UndoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        ItemCollection? items = tree?.Items;
        if (items is not null)
        {
            foreach (Models.FamilyTreeViewItem item in items)
            {
                if (item.IsChecked != false)
                {
                    e.CanExecute = true;
                    return;
                }
            }
        }

        e.CanExecute = false;
    }

    void SelectAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        foreach (Models.FamilyTreeViewItem item in tree!.Items)
        {
            item.IsChecked = true;
        }

        // Focus goes back to the tree after the bulk change.
        tree.Focus();
    }

    void UndoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        foreach (Models.FamilyTreeViewItem item in tree!.Items)
        {
            item.IsChecked = false;
        }

        tree.Focus();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);

        // When `IsSynchronizing` is set, the tree is left as it is.
        if (LibraryManagerViewModel.IsSynchronizing is false)
        {
            (DataContext as LibraryManagerViewModel)!.ResetFamilyTreeView();
        }
    }

    #endregion Methods
}
