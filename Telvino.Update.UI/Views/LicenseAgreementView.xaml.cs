/*
 * Code-behind for a license agreement window that loads its XAML and runs
 * `HideMinimizeAndMaximizeButtons` once the native window handle exists (`SourceInitialized`).
 */
using Telvino.Update.UI.ViewModels;
using Telvino.Update.UI.Views.Utility;
using System.Windows;

namespace Telvino.Update.UI.Views;

/// <summary>
/// Interaction logic for LicenseAgreementView.xaml
/// </summary>
public partial class LicenseAgreementView : Window, IClosable
{
    #region Constructors

    public LicenseAgreementView()
    {
        InitializeComponent();

        SourceInitialized += (x, y) =>
        {
            this.HideMinimizeAndMaximizeButtons();
        };
    }

    #endregion Constructors
}
