/*
 * Update window that closes itself through IClosable, so the view model can close it without
 * knowing the window type.
 */
using Telvino.AutoUpdate.ViewModel;
using System.Windows;

namespace Telvino.AutoUpdate.Views
{
    ///<Summary>
    ///Interaction logic for UpdateView.xaml
    ///</Summary>
    public partial class UpdateView : Window, IClosable
    {
        public UpdateView()
        {
            new HandyControl.Controls.Empty();
            InitializeComponent();
        }

        void IClosable.Close()
        {
            base.Close();
        }
    }
}
