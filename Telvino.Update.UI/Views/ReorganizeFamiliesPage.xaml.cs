/*
 * Revit dockable pane page listing families. The star button toggles a family's favorite flag,
 * swaps a new favorites list into the view model and then runs its `FavoriteControl` command. A
 * context menu item opens a modal reference-documents dialog. Search text is pushed to the view
 * model before its search command runs.
 */
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Models;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telvino.Update.UI.Views;

public partial class ReorganizeFamiliesPage : Page, IDockablePaneProvider
{
    #region Constructors

    /// <summary>
    /// Dockable Pane Page Constructor
    /// </summary>
    public ReorganizeFamiliesPage() => InitializeComponent();

    #endregion Constructors

    #region IDockablePaneProvider

    /// <summary>
    /// Basic set-up for a Dockable Pane page
    /// </summary>
    /// <param name="data">DockablePaneProviderData</param>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        // The pane stays hidden until it is shown on request.
        data.VisibleByDefault = false;
        data.FrameworkElement = this;
        // The pane opens as a tab behind Revit's Properties palette.
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Tabbed,
            TabBehind = DockablePanes.BuiltInDockablePanes.PropertiesPalette
        };
    }

    #endregion IDockablePaneProvider

    #region Methods

    /// <summary>
    /// Handles favoriting and commits the change.
    /// </summary>
    /// <param name="sender">Source</param>
    /// <param name="e">Event args</param>
    private void StarButton_Click(object sender, RoutedEventArgs e)
    {
        var toggleButton = sender as ToggleButton;
        var family = toggleButton.DataContext as FamilyItem;

        // A copy is edited and then assigned back, so `FavoriteFamilies` receives a new list
        // instance rather than an in-place change.
        List<FamilyItem> currentFavorites = new(((Update.UI.ViewModels.ReorganizeFamiliesPageModel)DataContext)!.FavoriteFamilies);

        if (family.IsFavorite is false)
        {
            family.IsFavorite = true;
            currentFavorites.Add(family);
        }
        else
        {
            family.IsFavorite = false;

            try
            {
                // Matching is by `Name`, not by reference. With no match, `FindIndex` returns -1
                // and `RemoveAt` throws; the exception is written to the console and the list is
                // left unchanged.
                currentFavorites.RemoveAt(currentFavorites.FindIndex(fi => fi.Name == family.Name));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        ((Update.UI.ViewModels.ReorganizeFamiliesPageModel)DataContext)!
            .FavoriteFamilies = currentFavorites;

        var viewModel = (Update.UI.ViewModels.ReorganizeFamiliesPageModel)DataContext;
        // The change is committed only when `FavoriteControl` allows it; the flag and list are
        // already updated either way.
        if (viewModel.FavoriteControl.CanExecute(null))
        {
            viewModel.FavoriteControl.Execute(null);
        }
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        var menuItem = (MenuItem)sender;
        var dataContext = menuItem.DataContext as FamilyItem;
        var view = new ReferenceDocumentsView(dataContext);
        // `ShowDialog` blocks until the reference-documents dialog closes.
        view.ShowDialog();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var searchBox = (sender as TextBox);
        // A `TextBox` binding normally updates its source on lost focus, so the text is pushed
        // explicitly first and the search runs on the current keystroke.
        searchBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        ((Update.UI.ViewModels.ReorganizeFamiliesPageModel)DataContext).SearchFamilies.Execute(null);
    }

    private void RemoveImage_Initialized(object sender, EventArgs e)
    {
        var image = sender as Image;
        if (image is not null)
        {
            // The icon is set only when the sender is an `Image`.
            image.Source = ResourcesManager.Icons.DeleteImageGreen;
        }
    }

    #endregion Methods
}
