using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The outcome of a quote request and the branch to contact (GetAQuoteMessageViewModel).
/// </summary>
public partial class GetAQuoteMessageView : Window
{
    public GetAQuoteMessageView() => InitializeComponent();
}
