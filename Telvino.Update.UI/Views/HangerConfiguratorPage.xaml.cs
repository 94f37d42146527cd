using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvino.Update.Plugin.Events;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Models.Hanger;
using Telvino.Update.UI.ViewModels;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The Hanger Manager pane: the configured hangers, with creating, placing, editing, renaming,
/// duplicating, deleting and BOM download. Its view model is registered in DataSource.
/// </summary>
public partial class HangerConfiguratorPage : Page, IDockablePaneProvider
{
    #region Constructors

    /// <summary>
    /// Made in an API context (the add-in's start), because the view model's external event is made here.
    /// </summary>
    public HangerConfiguratorPage()
    {
        InitializeComponent();

        DataSource._hangerConfiguratorPageViewModel = new HangerConfiguratorPageViewModel(new ConfigureAndLoadExternalEvent(), Dispatcher);
        DataContext = DataSource._hangerConfiguratorPageViewModel;
    }

    #endregion Constructors

    #region IDockablePaneProvider

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.VisibleByDefault = false;
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Tabbed,
            TabBehind = DockablePanes.BuiltInDockablePanes.PropertiesPalette
        };
    }

    #endregion IDockablePaneProvider

    #region Methods

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Rename((TextBox)sender);
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Rename((TextBox)sender);
    }

    private void Rename(TextBox nameBox)
    {
        var hanger = (HangerItem)nameBox.DataContext;
        var newName = nameBox.Text.Trim();

        if (newName.Length > 0 && newName != hanger.Name)
            ((HangerConfiguratorPageViewModel)DataContext).RenameHanger(hanger.Name, newName);
    }

    #endregion Methods
}
