using Telvino.Update.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The BOM export window (BOMExportViewModel): the selection list, then the generated table.
/// </summary>
public partial class BOMExportView : Window
{
    public BOMExportView() => InitializeComponent();

    /// <summary>
    /// The table's rows are objects of a class made at run time for each generated table, so the
    /// columns are made anew from the rows each time the table is shown.
    /// </summary>
    private void Table_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (table.IsVisible)
        {
            table.ItemsSource = null;
            table.ItemsSource = (DataContext as BOMExportViewModel)?.SelectedFamilies;
        }
    }

    /// <summary>
    /// Column names may hold spaces, so each column binds to its property directly, not by a path.
    /// </summary>
    private void Table_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column = new DataGridTextColumn
        {
            Header = e.PropertyName,
            Binding = new Binding { Path = new PropertyPath("(0)", e.PropertyDescriptor) }
        };
    }
}
