using Telvino.Update.UI.ViewModels;
using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// Progress of a family load or synchronisation (FamilyLoadingViewModel).
/// </summary>
public partial class FamilyLoadingView : Window, IClosable
{
    public FamilyLoadingView() => InitializeComponent();
}
