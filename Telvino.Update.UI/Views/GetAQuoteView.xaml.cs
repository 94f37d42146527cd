using Telvino.Update.UI.ViewModels;
using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The quote request form (GetAQuoteViewModel).
/// </summary>
public partial class GetAQuoteView : Window, IClosable
{
    public GetAQuoteView() => InitializeComponent();
}
