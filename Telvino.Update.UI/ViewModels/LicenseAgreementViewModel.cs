using Prism.Commands;
using Prism.Mvvm;
using System.Windows.Input;
using Telvino.Update.Activation;

namespace Telvino.Update.UI.ViewModels
{
    /// <summary>
    /// The terms an activated user accepts once; accepting sends the answer for the user's code.
    /// </summary>
    public class LicenseAgreementViewModel : BindableBase
    {
        private bool _termsChecked;
        private DelegateCommand<IClosable> _acceptCommand;

        public bool TermsChecked
        {
            get => _termsChecked;
            set => SetProperty(ref _termsChecked, value);
        }

        public ICommand Accept => _acceptCommand ??= new DelegateCommand<IClosable>(ExecuteAcceptCommand);

        private void ExecuteAcceptCommand(IClosable window)
        {
            Authorization.UpdateUserInfo(Authorization.User.UniqueAutodeskCode, TermsChecked);
            window?.Close();
        }
    }
}
