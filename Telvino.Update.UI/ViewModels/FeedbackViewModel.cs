/*
 * Collects a feedback description, checks its length, and posts it together with a user code to a
 * web endpoint. The Submit command is enabled only when Description is set and DescriptionError is
 * null, and setting Description makes the view and the command re-evaluate both. SubmitForm
 * serializes a two-key dictionary to JSON, posts it, and maps the response status to a message
 * box. 200 shows success, 204 reports that the user was not found, and any other status reports an
 * invalid request. Exceptions show a connection error and are logged.
 */
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.SharedResources;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Telvino.Update.UI.ViewModels
{
    public class FeedbackViewModel : BindableBase
    {
        private readonly string _uniqueAutodeskCode;
        private DelegateCommand _submitCommand;
        private string _description;

        /// <summary>
        /// The code is stored once and sent with every submission from this instance.
        /// </summary>
        public FeedbackViewModel(string uniqueAutodeskCode) 
        {
            _uniqueAutodeskCode = uniqueAutodeskCode;
        }

        public ICommand Submit
        {
            get
            {
                if (_submitCommand == null)
                    _submitCommand = new DelegateCommand(ExecuteSubmitCommand, CanExecuteSubmitCommand);

                return _submitCommand;
            }
        }

        /// <summary>
        /// Async void, so ExecuteSubmitCommand returns without waiting for the post. Any exception
        /// inside is caught here, because the caller could not observe it.
        /// </summary>
        private async void SubmitForm()
        {
            // The function key goes in the code query parameter of the request URL.
            Uri uri = new Uri($"{UIResources.AzureAPIBaseURL}/AddFeedback?code={UIResources.AddFeedbackFunctionKey}");
            Dictionary<string, string> feedbackItem = new Dictionary<string, string>
            {
                { "description", Description },
                { "uniqueAutodeskCode", _uniqueAutodeskCode }
            };
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    string jsonPayload = JsonConvert.SerializeObject(feedbackItem, Formatting.Indented);
                    HttpResponseMessage response = await httpClient.PostAsync(uri, new StringContent(jsonPayload));
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            Message.ShowMessage("Feedback was successfully submitted.", "Information");
                            break;
                        case HttpStatusCode.NoContent:
                            Message.ShowExclamation("No corresponding user found.\nNeed to activate first.");
                            break;
                        default:
                            Message.ShowError("Invalid request.");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Message.ShowError("Unable to submit Feedback form.\nPlease check your internet connection.");
                Logger.LogException(ex);    
            }
        }

        private void ExecuteSubmitCommand()
        {
            SubmitForm();
        }

        private bool CanExecuteSubmitCommand()
        {
            // A Description that was never set (null) disables the command. Empty text and
            // out-of-range lengths disable it through DescriptionError.
            return (Description != null && DescriptionError == null) ? true : false;
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                RaisePropertyChanged(nameof(Description));
                // DescriptionError is computed from Description, so its change is raised as well
                // for bindings to refresh.
                RaisePropertyChanged(nameof(DescriptionError));
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        public string DescriptionError
        {
            get
            {
                string result = null;
                // The checks run in order: empty, then under 10, then over 500. "hello" gets the
                // minimum message, and 10 to 500 characters give null. For a null Description, the
                // lifted comparisons are false, so the result is null.
                if (Description == string.Empty)
                {
                    result = "Description cannot be empty.";
                }
                else if (Description?.Length < 10)
                {
                    result = "Description must be a minimum of 10 characters.";
                }
                else if (Description?.Length > 500)
                {
                    result = "Description must be a maximum of 500 characters.";
                }
                return result;
            }
        }

        public BitmapSource PanelImage => SharedResources.ResourcesManager.Icons.PanelImage;
        /// <summary>
        /// Closes the given window when it is not null.
        /// </summary>
        private void CloseWindow(IClosable window)
        {
            if (window != null)
            {
                window.Close();
            }
        }

    }
}
