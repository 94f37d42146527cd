using System.Windows;

namespace Telvino.Update.UI.Views.HangerConfigurator;

/// <summary>
/// Placement options of one configured hanger; its DataContext is a HangerSeriesOptionsViewModel.
/// </summary>
public partial class HangerSeriesOptions : Window
{
    public HangerSeriesOptions()
    {
        InitializeComponent();
    }
}
