/*
 * Backs a message dialog with one action button and one exit button. The constructor sets the text
 * and labels through SetProperty and keeps the action. The first button runs that action and then
 * closes the window passed in as the command parameter, and the exit button only closes it. The
 * window arrives as an IClosable parameter, so the view model keeps no reference to it.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows;

namespace Telvino.Update.UI.ViewModels
{
    public class CustomMessageViewModel : BindableBase
    {
        public System.Windows.Media.Imaging.BitmapSource PanelImage => Telvino.Update.SharedResources.ResourcesManager.Icons.PanelImage;


        private string _messageText = "";
        /// <summary>
        /// The action for the first button, set once in the constructor and never replaced.
        /// </summary>
        private Action _buttonAction;
        private string _firstButtonContent;
        private string _exitButtonContent;
        private DelegateCommand<IClosable> _firstButtonCommand;
        private DelegateCommand<IClosable> _exitButtonCommand;

        public string MessageText
        {
            get { return _messageText; }
            set { SetProperty(ref _messageText, value); }
        }

        public string FirstButtonContent
        {
            get { return _firstButtonContent; }
            set { SetProperty(ref _firstButtonContent, value); }
        }

        public string ExitButtonContent
        {
            get { return _exitButtonContent; }
            set { SetProperty(ref _exitButtonContent, value); }
        }

        /// <summary>
        /// A new command instance is built on each read of these properties.
        /// </summary>
        public DelegateCommand<IClosable> FirstButtonCommand => new DelegateCommand<IClosable>(ExecuteFirstButtonCommand);
        public DelegateCommand<IClosable> ExitButtonCommand => new DelegateCommand<IClosable>(CloseWindow);

        public CustomMessageViewModel(string messageText, string firstButtonContent, Action firstButtonAction, string exitButtonContent)
        {
            MessageText = messageText;
            FirstButtonContent = firstButtonContent;
            ExitButtonContent = exitButtonContent;
            _buttonAction = firstButtonAction;
        }

        private void ExecuteFirstButtonCommand(IClosable window)
        {
            // The action runs before the close, so if it throws, CloseWindow is never reached and
            // the dialog stays open.
            _buttonAction.Invoke();
            CloseWindow(window);
        }

        private void CloseWindow(IClosable window)
        {
            // A null parameter, such as a binding with no CommandParameter, makes the close a
            // no-op.
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
