/*
 * Drives a contact panel that shows either navigation buttons or one hosted page view model.
 * Opening feedback or contact sales builds a new page view model, stores it in
 * CurrentPageViewModel and sets ContentVisibility to Visible, which collapses the navigation. The
 * login user id given to the constructor is passed on only to the feedback page.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Input;

namespace Telvino.Update.UI.ViewModels
{
    public class ContactViewModel : BindableBase
    {
        public System.Windows.Media.Imaging.BitmapSource PanelImage => Telvino.Update.SharedResources.ResourcesManager.Icons.PanelImage;

        private string _loginUserId;
        private BindableBase _currentPageViewModel;

        public BindableBase CurrentPageViewModel
        {
            get { return _currentPageViewModel; }
            set
            {
                _currentPageViewModel = value;
                RaisePropertyChanged(nameof(CurrentPageViewModel));
            }
        }
        public Visibility NavigationVisibility { get; set; }

        /// <summary>
        /// Starts collapsed, and NavigationVisibility starts at the enum default Visible, so the
        /// navigation buttons show first.
        /// </summary>
        private Visibility _contentVisibility = Visibility.Collapsed;
        public Visibility ContentVisibility
        {
            get => _contentVisibility;
            set
            {
                SetProperty(ref _contentVisibility, value);
                // NavigationVisibility is a plain auto-property with no notification, so it is
                // raised here by hand; Visible content gives Collapsed navigation, and Collapsed
                // or Hidden content gives Visible navigation.
                NavigationVisibility = value == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                RaisePropertyChanged(nameof(NavigationVisibility));
            }
        }

        public ContactViewModel(string loginUserId)
        {
            _loginUserId = loginUserId;
        }

        /// <summary>
        /// Each read of these properties returns a new DelegateCommand instance.
        /// </summary>
        public ICommand OpenFeedbackCommand => new DelegateCommand(OpenFeedback);

        public ICommand OpenContactSalesCommand => new DelegateCommand(OpenContactSales);

        public void OpenFeedback()
        {
            // The page is set before the content is shown, so the view never shows the content
            // area with the previous page.
            CurrentPageViewModel = new FeedbackViewModel(_loginUserId);
            ContentVisibility = Visibility.Visible;
        }
        public void OpenContactSales()
        {
            CurrentPageViewModel = new ContactSupportViewModel();
            ContentVisibility = Visibility.Visible;
        }
    }
}
