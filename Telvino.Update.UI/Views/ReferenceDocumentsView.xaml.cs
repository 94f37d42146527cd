using Telvino.Update.UI.Models;
using Telvino.Update.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System;
using Telvino.Update.MessageAndLoggingServices.Logging;

namespace Telvino.Update.UI.Views;

public partial class ReferenceDocumentsView : Window
{
    #region Constructors

    public ReferenceDocumentsView(FamilyItem family)
    {
        // A construction failure is logged and shown to the user; the window may still open without
        // content or a view model.
        try
        {
            // HandyControl is being used to make sure it gets loaded for use in renaming a reference document
            var _ = new HandyControl.Controls.Empty();
            // The DataContext is set before InitializeComponent so bindings resolve against the
            // view model on first load.
            DataContext = new ReferenceDocumentsViewModel(family);
            InitializeComponent();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            MessageBox.Show(ex.Message, "Error");
        }
    }
    #endregion Constructors

    #region Handlers

    private void ReferenceDocumentsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedItems = ((ListBox)sender).SelectedItems;
        var viewModel = (ReferenceDocumentsViewModel)DataContext;
        // The selection is copied into a new list on every change, so the view model always holds
        // a snapshot of the current multi-selection.
        viewModel.SelectedDocuments = selectedItems.Cast<ReferenceDocumentItem>().ToList();
    }

    #endregion Handlers
}
