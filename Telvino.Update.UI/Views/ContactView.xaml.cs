using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// The Contact window (ContactViewModel): a choice between feedback and contacting sales, then
/// that page.
/// </summary>
public partial class ContactView : Window
{
    public ContactView() => InitializeComponent();
}
