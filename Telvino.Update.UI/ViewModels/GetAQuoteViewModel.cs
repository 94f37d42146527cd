/*
 * Collects contact and project details for a quote request from a form, checks that they are
 * complete, and posts them with a filtered bill of materials and an encoded file as JSON. User
 * name, company and email are read from the current authorization. Role, location and postal
 * inputs come from bindable properties. Each input setter asks the submit command to re-query its
 * can-execute check, which also refreshes the fill warning. On submit the data is sent in one
 * blocking POST, a branch contact is picked from the chosen location, the window is closed, and
 * GetAQuoteSubmitted reports success or failure with that branch.
 */
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Events;
using Telvino.Update.UI.Models.RevitModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telvino.Update.SharedResource;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Telvino.Update.SharedResources;
using Authorization = Telvino.Update.Activation.Authorization;

namespace Telvino.Update.UI.ViewModels
{
    public class GetAQuoteViewModel : BindableBase
    {
        /// <summary>
        /// Holds only the bill-of-materials entries that match the current library, as filtered in
        /// the constructor; this is the list serialized into the request.
        /// </summary>
        private readonly ICollection<BillMaterial> _billOfMaterials;
        /// <summary>
        /// Sent unchanged as the FileData field of the request body.
        /// </summary>
        private readonly string _fileData;
        private DelegateCommand<IClosable> _cancelCommand;
        private DelegateCommand<IClosable> _submitCommand;
        private string _companyRole;
        private string _projectCity;
        private string _projectState;
        private string _projectZipCode;
        private readonly ICollection<string> _currentStateLibraryNames;
        /// <summary>
        /// Backing value for the warning shown while required inputs are missing; it is set as a
        /// side effect of the submit command's can-execute check.
        /// </summary>
        private bool _displayFillWarning;
        private readonly string _projectName;
        private readonly string _projectNumber;
        private readonly string _projectTitle;
        private string _projectCountry;
        public string _uKZipCode;

        public GetAQuoteViewModel(ICollection<BillMaterial> billOfMaterials, string fileBase64, string projectName,
            string projectNumber, string projectTitle)
        {
            // If any step throws, the exception is only logged and the fields not yet assigned
            // stay null.
            try
            {
                _projectName = projectName;
                _projectNumber = projectNumber;
                _currentStateLibraryNames = DataSource.CurrentStateLibraryItems.Select(i => i.Name).ToList();
                // Only items whose text before the first ':' names an item in the current library
                // are kept; a description with no ':' is compared whole. An item with a null
                // PartDescription names no library item, so it is left out.
                _billOfMaterials = billOfMaterials.Where(b =>
                    _currentStateLibraryNames.Contains(b.PartDescription?.Split(':')[0])).ToList();
                _fileData = fileBase64;
                _projectTitle = projectTitle;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public BitmapSource PanelImage => ResourcesManager.Icons.PanelImage;
        public string Name => Authorization.User?.Name;
        public string CompanyName => Authorization.User?.Company;
        /// <summary>
        /// This setter, like ProjectCity's, raises no PropertyChanged for itself; it only prompts
        /// the submit button to re-evaluate.
        /// </summary>
        public string CompanyRole
        {
            get => _companyRole;
            set
            {
                _companyRole = value;
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The lists from Authorization feed the form's choice lists, and each element's field is
        /// turned into a string with ToString.
        /// </summary>
        public string[] CompanyRoles => Authorization.Roles.Select(c => c.name.ToString()).Cast<string>()
            .ToArray();

        /// <summary>
        /// States are built from the city field of North American contacts, so SendQuote matches
        /// ProjectState against that same city field.
        /// </summary>
        public string[] States => Authorization.Contacts.Where(c => (c.countryGroup == "NORTH AMERICA")).Select(c => c.city.ToString()).Cast<string>().ToArray();

        public string[] Countries => Authorization.Countries.Select(c => c.name.ToString()).Cast<string>().ToArray();

        /// <summary>
        /// UK postal choices come from the state field of UK contacts, and SendQuote looks up the
        /// branch by that field.
        /// </summary>
        public string[] UKZipCodes => Authorization.Contacts.Where(c => c.region == "United Kingdom").Select(c => c.state.ToString()).Cast<string>().ToArray();

        public string EMail => Authorization.User?.Email;
        public string ProjectCity
        {
            get => _projectCity;
            set
            {
                _projectCity = value;
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Changing the country notifies both visibility properties and clears inputs that no
        /// longer apply.
        /// </summary>
        public string ProjectCountry
        {
            get => _projectCountry;
            set
            {
                _projectCountry = value;
                RaisePropertyChanged("UKInputsVisbility");
                RaisePropertyChanged("USInputsVisbility");
                // A state is kept only for the United States.
                if (value != "United States")
                {
                    ProjectState = null;
                }

                // The UK postal code is kept only for the United Kingdom; otherwise, choosing the
                // UK clears the numeric ZIP code.
                if (value != "United Kingdom")
                {
                    UKZipCode = null;
                }
                else
                {
                    ProjectZipCode = null;
                }

                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ProjectState
        {
            get => _projectState;
            set
            {
                _projectState = value;
                RaisePropertyChanged(nameof(ProjectState));
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ProjectZipCode
        {
            get => _projectZipCode;
            set
            {
                _projectZipCode = value;
                RaisePropertyChanged(nameof(ProjectZipCode));
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        public string UKZipCode
        {
            get => _uKZipCode;
            set
            {
                _uKZipCode = value;
                RaisePropertyChanged(nameof(UKZipCode));
                _submitCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Shown only when the country is exactly "United Kingdom"; any other value, including
        /// null, collapses the UK inputs.
        /// </summary>
        public Visibility UKInputsVisbility
        {
            get
            {
                if (ProjectCountry == "United Kingdom") return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public Visibility USInputsVisbility
        {
            get
            {
                if (ProjectCountry == "United States") return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public bool DisplayFillWarning
        {
            get => _displayFillWarning;
            set
            {
                _displayFillWarning = value;
                RaisePropertyChanged("DisplayFillWarning");
            }
        }

        /// <summary>
        ///     Ok command of the window
        /// </summary>
        public ICommand Submit => _submitCommand ?? (_submitCommand = new DelegateCommand<IClosable>(ExecuteSubmitCommand, CanExecuteSubmitCommand));

        /// <summary>
        ///     Close command of the window
        /// </summary>
        public ICommand Cancel => _cancelCommand ?? (_cancelCommand = new DelegateCommand<IClosable>(ExecuteCancelCommand, CanExecuteCancelCommand));

        /// <summary>
        /// Raised after the window has been closed, whether the request succeeded or failed.
        /// </summary>
        public event EventHandler<GetAQuoteSubmittedEventArgs> GetAQuoteSubmitted;

        private void ExecuteSubmitCommand(IClosable window)
        {
            SendQuote(window);
        }

        private void SendQuote(IClosable window)
        {
            try
            {
                // StringEnumConverter makes enum members of the bill-of-materials items serialize
                // as their names rather than numbers.
                var serializer = new JsonSerializer();
                serializer.Converters.Add(new StringEnumConverter());
                // The UK postal code goes out as ProjectPostalCode, and only the input for the
                // chosen country is non-null. For the file name, only spaces are removed, so "My
                // Project 2" becomes "MyProject2.zip"; a null project name throws here and ends in
                // the catch.
                var data = new JObject
                {
                    ["Name"] = Name,
                    ["CompanyName"] = CompanyName,
                    ["CompanyRole"] = CompanyRole,
                    ["EMail"] = EMail,
                    ["ProjectCity"] = ProjectCity,
                    ["ProjectCountry"] = ProjectCountry,
                    ["ProjectPostalCode"] = UKZipCode,
                    ["ProjectState"] = ProjectState,
                    ["ProjectZipCode"] = ProjectZipCode,
                    ["LoginUserId"] = Authorization.LoginUserId,
                    ["ProjectName"] = _projectName,
                    ["ProjectNumber"] = _projectNumber,
                    ["FileName"] = _projectName.Replace(" ", "") + ".zip",
                    ["FileData"] = _fileData,
                    ["BillOfMaterials"] = JArray.FromObject(_billOfMaterials, serializer)
                };
                var dataString = JsonConvert.SerializeObject(data, Formatting.Indented);

                // The branch contact is chosen by country: for the United States, the contact
                // whose city equals ProjectState; for the United Kingdom, the contact whose state
                // equals UKZipCode; otherwise, the contact whose region is "Default". Any of these
                // may be null if nothing matches.
                var branch = ProjectCountry == "United States"
                    ? Authorization.Contacts.FirstOrDefault(c => c.city.ToString() == ProjectState)
                    : ProjectCountry == "United Kingdom"
                        ? Authorization.Contacts.FirstOrDefault(c => c.state.ToString() == UKZipCode)
                        : Authorization.Contacts
                            .FirstOrDefault(c => c.region.ToString() == "Default");

                using (var httpClient = new HttpClient())
                {
                    // If the address cannot be formed, no request is sent and control falls
                    // through to the failure path below.
                    if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/PostGetAQuote?code=" + ActivationRecources.PostGetAQuoteFunctionKey, UriKind.Absolute, out var uri))
                    {
                        var content = new StringContent(dataString, Encoding.UTF8, "application/json");
                        // Reading Result blocks the calling thread until the POST completes.
                        var response = httpClient.PostAsync(uri, content).Result;
                        // Only a success status closes the window with a true result and returns
                        // early.
                        if (response.IsSuccessStatusCode)
                        {
                            CloseWindow(window);
                            OnRaiseGetAQuoteSubmittedEvent(new GetAQuoteSubmittedEventArgs(true, branch));
                            return;
                        }
                    }
                }


                // Reached on a non-success status or an invalid address; the branch found above is
                // still passed on with the false result.
                CloseWindow(window);
                OnRaiseGetAQuoteSubmittedEvent(new GetAQuoteSubmittedEventArgs(false, branch));
            }
            catch (Exception e)
            {
                // Any exception, including a failed request, is logged and reported as failure
                // with no branch.
                Logger.LogException(e);
                CloseWindow(window);
                OnRaiseGetAQuoteSubmittedEvent(new GetAQuoteSubmittedEventArgs(false, null));
            }
        }

        /// <summary>
        /// Because this check runs on each RaiseCanExecuteChanged, the fill warning follows the
        /// inputs as they change.
        /// </summary>
        private bool CanExecuteSubmitCommand(IClosable window)
        {
            var isAllFilled = IsAllFilled();
            DisplayFillWarning = !isAllFilled;
            return isAllFilled;
        }

        private void ExecuteCancelCommand(IClosable window)
        {
            CloseWindow(window);
        }

        private bool CanExecuteCancelCommand(IClosable window)
        {
            return true;
        }

        /// <summary>
        /// A null window is ignored, so the submit and cancel paths still run without a window.
        /// </summary>
        private void CloseWindow(IClosable window)
        {
            window?.Close();
        }

        private void OnRaiseGetAQuoteSubmittedEvent(GetAQuoteSubmittedEventArgs e)
        {
            GetAQuoteSubmitted?.Invoke(this, e);
        }

        /// <summary>
        /// Accepts five-character strings that parse to a positive int: "02134" passes as 2134,
        /// "00000" fails because it parses to 0, and "123456" fails on length.
        /// </summary>
        private bool HasZipFormat(string value)
        {
            var canBeConvertToInt = int.TryParse(value, out var result);
            return canBeConvertToInt && result > 0 && value.Length == 5;
        }

        /// <summary>
        /// Name, company, role, email, country and city are always required; the checks below add
        /// requirements for each country.
        /// </summary>
        private bool IsAllFilled()
        {
            var isFilled = Name != null && CompanyName != null && CompanyRole != null && EMail != null &&
                           ProjectCountry != null &&
                           ProjectCity != null;
            if (ProjectCountry == "United Kingdom" && UKZipCode == null) isFilled = false;
            // Every country other than the United Kingdom needs a five-digit ZIP, including
            // countries where no ZIP input is shown, so such a form cannot be submitted until
            // ProjectZipCode passes HasZipFormat.
            if (ProjectCountry != "United Kingdom" && !HasZipFormat(ProjectZipCode)) isFilled = false;
            // The United States also needs a state, so it needs both a state and a five-digit ZIP.
            if (ProjectCountry == "United States" && ProjectState == null) isFilled = false;


            return isFilled;
        }
    }
}
