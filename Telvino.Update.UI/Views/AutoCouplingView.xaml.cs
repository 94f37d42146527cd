using System.Windows;
using Telvino.Update.UI.ViewModels;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The Auto Couplings dialog; its DataContext is an AutoCouplingViewModel, which closes it on Confirm.
/// </summary>
public partial class AutoCouplingView : Window, IClosable
{
    public AutoCouplingView()
    {
        InitializeComponent();
    }
}
