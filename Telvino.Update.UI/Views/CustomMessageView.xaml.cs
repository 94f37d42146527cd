using Telvino.Update.UI.ViewModels;
using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// A message with one action button and one close button (CustomMessageViewModel).
/// </summary>
public partial class CustomMessageView : Window, IClosable
{
    public CustomMessageView() => InitializeComponent();
}
