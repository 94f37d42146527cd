/*
 * Code-behind for a settings window that loads its XAML and runs `HideMinimizeAndMaximizeButtons`
 * once the window's native handle exists.
 */
using Telvino.Update.UI.ViewModels;
using Telvino.Update.UI.Views.Utility;
using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
public partial class SettingsView : Window, IClosable
{
    #region Constructors

    public SettingsView()
    {
        InitializeComponent();

        SourceInitialized += (x, y) =>
        {
            this.HideMinimizeAndMaximizeButtons();
        };
    }

    #endregion Constructors
}
