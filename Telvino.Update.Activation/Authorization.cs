/*
 * Decides whether the signed-in Revit user counts as activated and holds, in static members, the
 * user data the rest of the add-in reads. VerifyActivation first loads the region, channel,
 * country and role lists if they are still null, and on a clean start deletes the local activation
 * file and starts the update check. It then either accepts the decrypted activation file or asks
 * the remote API for the user, the company access flag and the contacts, writing a fresh encrypted
 * file when the user has a unique code. AuthorizationSetUp must supply the Revit application
 * before any login-based member or request is used. UpdateUserInfo posts the terms choice and then
 * reruns VerifyActivation.
 */
using AutoUpdaterDotNET;

using Telvino.AutoUpdate.ViewModel;
using Telvino.AutoUpdate.Views;
using Telvino.Update.Activation.Utility.Encryption;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.Plugin.Models;
using Telvino.Update.SharedResource;
using Telvino.Update.SharedResources;

using Autodesk.Revit.ApplicationServices;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Telvino.Update.Activation
{
    /// <summary>
    /// Singleton holder for activation state; nearly all data is static, so the instance is only
    /// needed for setup, VerifyActivation and the update-window handlers.
    /// </summary>
    public class Authorization
    {
        #region Variables
        /// <summary>
        /// The ".." segment places the file in the parent of the temp folder, e.g. a temp folder of
        /// ...\Local\Temp gives ...\Local plus the file name, once the OS resolves the path.
        /// </summary>
        private static readonly string _activationFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "..", ActivationRecources.ActivationFileName);
        /// <summary>
        /// Stays null until AuthorizationSetUp gets a non-null application; LoginUserId,
        /// VersionNumber, IsUserValid and GetActivatedUser dereference it.
        /// </summary>
        private static Autodesk.Revit.ApplicationServices.Application _application = null;
        private static Authorization _authorization = null;

        /// <summary>
        /// Replaced by VerifyActivation whenever the remote user lookup returns a user; a file-only
        /// activation leaves it as it was.
        /// </summary>
        public static User User { get; set; } = null;

        /// <summary>
        /// Filled only after a user was returned and the contacts request succeeded; otherwise the
        /// previous value, initially null, stays.
        /// </summary>
        public static IEnumerable<dynamic> Contacts { get; private set; } = null;

        /// <summary>
        /// These four lists are requested by VerifyActivation only while null, so a list that
        /// loaded once is kept and a failed load is retried on the next call.
        /// </summary>
        public static IEnumerable<dynamic> Regions { get; private set; } = null;

        public static IEnumerable<dynamic> Channels { get; private set; } = null;

        public static IEnumerable<dynamic> Countries { get; private set; } = null;

        public static IEnumerable<dynamic> Roles { get; private set; } = null;

        /// <summary>
        /// Holds the outcome of the latest VerifyActivation call.
        /// </summary>
        public static bool IsActivated { get; private set; } = false;

        /// <summary>
        /// Only changes when the company request succeeds, so a failed request keeps the earlier
        /// value.
        /// </summary>
        public static bool HasAccess { get; private set; } = false;

        /// <summary>
        /// Explicit region override; while null, CurrentRegion falls back to the user's region.
        /// </summary>
        private static string _currentRegion = null;
        /// <summary>
        /// Null means the unit system is derived from CurrentRegion.
        /// </summary>
        public static string _currentUnitSystem = null;
        public static readonly string UserLibraryAfixUsedAsRegion = "USER";
        #endregion

        #region Properties
        /// <summary>
        /// Uses the static Revit API flag, so it works even before AuthorizationSetUp.
        /// </summary>
        public static bool IsLoggedInRevit
        {
            get { return Autodesk.Revit.ApplicationServices.Application.IsLoggedIn; }
        }

        /// <summary>
        /// Requires AuthorizationSetUp to have run with a non-null application, or reading it
        /// throws.
        /// </summary>
        public static string LoginUserId
        {
            get { return _application.LoginUserId; }
        }

        public static string VersionNumber
        {
            get { return _application.VersionNumber; }
        }

        public static string CurrentRegion
        {
            get
            {
                // Override first, then User.Region; null when neither is set, including before any
                // user was fetched.
                return _currentRegion ?? User?.Region;
            }
            set
            {
                _currentRegion = value;
            }
        }

        /// <summary>
        /// Example: with no override, region "EMEA" gives "METRIC", and a null region gives
        /// "IMPERIAL".
        /// </summary>
        public static string CurrentUnitSystem
        {
            get
            {
                // An explicitly set unit system overrides the one derived from the region, where
                // any other or null region gives "IMPERIAL".
                return _currentUnitSystem ?? CurrentRegion switch
                {
                    "NORTH AMERICA" => "IMPERIAL",
                    "APAC" => "METRIC",
                    "EMEA" => "METRIC",
                    _ => "IMPERIAL",
                };
            }
            set
            {
                _currentUnitSystem = value;
            }
        }

        /// <summary>
        /// Maps the display region to a lowercase key, e.g. "APAC" gives "apac"; unlike
        /// CurrentUnitSystem there is no default, so an unknown or null region gives null.
        /// </summary>
        public static string Region
        {
            get
            {
                return CurrentRegion switch
                {
                    "NORTH AMERICA" => "north_america",
                    "APAC" => "apac",
                    "EMEA" => "emea",
                    _ => null,
                };
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Private so that GetInstance is the only way to get an instance.
        /// </summary>
        private Authorization() { }
        #endregion

        #region Public Methods
        /// <summary>
        /// A null argument is ignored and the earlier application is kept; a later non-null call
        /// replaces it.
        /// </summary>
        public void AuthorizationSetUp(Autodesk.Revit.ApplicationServices.Application application)
        {
            if (application != null)
                _application = application;
        }

        /// <summary>
        /// Creates the instance on first call and returns the same one afterwards.
        /// </summary>
        public static Authorization GetInstance()
        {
            if (_authorization == null)
                _authorization = new Authorization();

            return _authorization;
        }

        /// <summary>
        /// Returns (IsActive, IsFileVerificationComplete); the second value is false only when the
        /// user request threw or the activation file could not be written, while a missing login or
        /// a user without a unique code still report true.
        /// </summary>
        public async Task<(bool IsActive, bool IsFileVerificationComplete)> VerifyActivation(bool cleanStart = false)
        {
            // The lookup lists load synchronously before the first await, each call blocking until
            // its response arrives or fails.
            if (Regions == null)
            {
                var (isRegionListSuccess, regionList) = GetRegions();
                if (isRegionListSuccess)
                    Regions = regionList;
            }

            if (Channels == null)
            {
                var (isChannelListSuccess, channelList) = GetChannels();
                if (isChannelListSuccess)
                    Channels = channelList;
            }

            if (Countries == null)
            {
                var (isCountryListSuccess, countryList) = GetCountries();
                if (isCountryListSuccess)
                    Countries = countryList;
            }

            if (Roles == null)
            {
                var (isRoleListSuccess, roleList) = GetRoles();
                if (isRoleListSuccess)
                    Roles = roleList;
            }

            // A clean start removes the activation file, so the code below takes the remote lookup
            // path, and also starts the update check; update errors are logged and shown but do
            // not stop activation.
            if (cleanStart)
            {
                if (System.IO.File.Exists(_activationFilePath))
                    DeleteActivationFile();

                try
                {
                    RunAutoUpdate();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    MessageBox.Show(ex.Message + ex.StackTrace);
                }
            }

            // With no Revit login, or no application set, the user counts as not activated and no
            // request is sent.
            if (string.IsNullOrWhiteSpace(_application?.LoginUserId))
            {
                IsActivated = false;
                return (IsActivated, true);
            }

            // Three paths follow: a readable file, an unreadable file and no file. Only a readable
            // file whose content matches the login id avoids the remote lookup; the other cases
            // run the same request sequence.
            if (System.IO.File.Exists(_activationFilePath))
            {
                // Reports success with null content if the file disappeared after the check above,
                // which then fails IsUserValid.
                var (isFileRead, fileUserId) = TryReadActivationFile();
                if (isFileRead)
                {
                    // The decrypted file content must equal the current Revit login id exactly.
                    if (IsUserValid(fileUserId))
                    {
                        IsActivated = true;
                        return (IsActivated, true);
                    }
                    else
                    {
                        // ConfigureAwait(false) lets the rest of the method continue on a pool
                        // thread rather than the caller's context.
                        var (isUserRequestSuccess, user) = await GetActivatedUser().ConfigureAwait(continueOnCapturedContext: false);
                        // A user is present only for an OK response; the company and contacts are
                        // fetched only in that case.
                        if (user != null)
                        {
                            User = user;

                            // The user's company value, turned into a string, becomes a path
                            // segment of the company request.
                            var (isCompanyRequestSuccess, response) = await GetUserCompany(user.Company.ToString())
                                .ConfigureAwait(continueOnCapturedContext: false);
                            if (isCompanyRequestSuccess)
                            {
                                dynamic company = response;
                                // Read through dynamic from the parsed JSON object returned by
                                // GetUserCompany.
                                HasAccess = company.hasAccess;
                            }

                            var (isContactRequestSuccess, contactList) = await GetContacts()
                                .ConfigureAwait(continueOnCapturedContext: false);
                            if (isContactRequestSuccess)
                            {
                                Contacts = contactList;
                            }
                        }

                        // A non-OK user response still counts as success with a null user, which
                        // then fails the unique-code check and returns (false, true).
                        if (isUserRequestSuccess)
                        {
                            // The activation file stores the encrypted unique code of the user
                            // returned by the API.
                            if (TryGetUserUniqueAutodeskCode(user, out string uniqueAutodeskCode))
                            {
                                // Write failure returns IsFileVerificationComplete false and is
                                // logged with the file path.
                                if (TryWriteActivationFile(uniqueAutodeskCode))
                                {
                                    IsActivated = true;
                                    return (IsActivated, true);
                                }
                                else
                                {
                                    Logger.LogMessage(string.Format(ActivationRecources.CanNotWriteActivationFileLog, _activationFilePath));
                                    IsActivated = false;
                                    return (IsActivated, false);
                                }
                            }
                            else
                            {
                                IsActivated = false;
                                return (IsActivated, true);
                            }
                        }
                        else
                        {
                            Logger.LogMessage(ActivationRecources.UnableRequestUserDetailsLog);
                            IsActivated = false;
                            return (IsActivated, false);
                        }
                    }
                }
                else
                {
                    // A file that exists but cannot be read or decrypted is logged, then handled
                    // the same way as a mismatch.
                    Logger.LogMessage(string.Format(ActivationRecources.CanNotReadActivationFileTryRequestUserDetailsLog, _activationFilePath));

                    var (isUserRequestSuccess, user) = await GetActivatedUser().ConfigureAwait(continueOnCapturedContext: false);
                    if (user != null)
                    {
                        User = user;

                        var (isCompanyRequestSuccess, response) = await GetUserCompany(user.Company.ToString())
                            .ConfigureAwait(continueOnCapturedContext: false);
                        if (isCompanyRequestSuccess)
                        {
                            dynamic company = response;
                            HasAccess = company.hasAccess;
                        }

                        var (isContactRequestSuccess, contactList) = await GetContacts()
                            .ConfigureAwait(continueOnCapturedContext: false);
                        if (isContactRequestSuccess)
                        {
                            Contacts = contactList;
                        }
                    }

                    if (isUserRequestSuccess)
                    {
                        if (TryGetUserUniqueAutodeskCode(user, out string uniqueAutodeskCode))
                        {
                            if (TryWriteActivationFile(uniqueAutodeskCode))
                            {
                                IsActivated = true;
                                return (IsActivated, true);
                            }
                            else
                            {
                                Logger.LogMessage(string.Format(ActivationRecources.CanNotWriteActivationFileLog, _activationFilePath));
                                IsActivated = false;
                                return (IsActivated, false);
                            }
                        }
                        else
                        {
                            IsActivated = false;
                            return (IsActivated, true);
                        }
                    }
                    else
                    {
                        Logger.LogMessage(ActivationRecources.UnableRequestUserDetailsLog);
                        IsActivated = false;
                        return (IsActivated, false);
                    }
                }
            }
            else
            {
                // No activation file: the user is looked up remotely and a new file is written on
                // success.
                var (isUserRequestSuccess, user) = await GetActivatedUser().ConfigureAwait(continueOnCapturedContext: false);
                if (user != null)
                {
                    User = user;

                    var (isCompanyRequestSuccess, response) = await GetUserCompany(user.Company.ToString())
                        .ConfigureAwait(continueOnCapturedContext: false);
                    if (isCompanyRequestSuccess)
                    {
                        dynamic company = response;
                        HasAccess = company.hasAccess;
                    }

                    var (isContactRequestSuccess, contactList) = await GetContacts()
                        .ConfigureAwait(continueOnCapturedContext: false);
                    if (isContactRequestSuccess)
                    {
                        Contacts = contactList;
                    }
                }

                if (isUserRequestSuccess)
                {
                    if (TryGetUserUniqueAutodeskCode(user, out string uniqueAutodeskCode))
                    {
                        if (TryWriteActivationFile(uniqueAutodeskCode))
                        {
                            IsActivated = true;
                            return (IsActivated, true);
                        }
                        else
                        {
                            Logger.LogMessage(string.Format(ActivationRecources.CanNotWriteActivationFileLog, _activationFilePath));
                            IsActivated = false;
                            return (IsActivated, false);
                        }
                    }
                    else
                    {
                        IsActivated = false;
                        return (IsActivated, true);
                    }
                }
                else
                {
                    Logger.LogMessage(ActivationRecources.UnableRequestUserDetailsLog);
                    IsActivated = false;
                    return (IsActivated, false);
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs the async request on a pool thread and blocks on it, so the caller's
        /// synchronization context is not captured by the await; this is how the synchronous list
        /// loaders avoid waiting on a context they are blocking.
        /// </summary>
        private static WebResponse GetResponse(Uri requestUri)
        {
            return Task.Run(async () => await HttpWebRequest.Create(requestUri).GetResponseAsync()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// URL is base address + "/GetUser/" + login id + "?code=" + function key. Returns (true,
        /// user) for OK, (true, null) for any other status, and (false, null) only when an
        /// exception is thrown.
        /// </summary>
        private static async Task<(bool IsSuccess, User User)> GetActivatedUser()
        {
            try
            {
                var requestUri = new Uri(ActivationRecources.AzureAPIBaseURL + "/GetUser/" + _application.LoginUserId +
                    "?code=" + ActivationRecources.GetUserFunctionKey);

                using (var httpClient = new System.Net.Http.HttpClient())
                using (var resGetUserFunction = await httpClient.GetAsync(requestUri).ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (resGetUserFunction.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var resJson = await resGetUserFunction.Content.ReadAsStringAsync()
                             .ConfigureAwait(continueOnCapturedContext: false);
                        // Deserializes the response body into User; its fields feed CurrentRegion,
                        // the company request and the activation file.
                        var user = JsonConvert.DeserializeObject<User>(resJson);
                        return (IsSuccess: true, user);
                    }
                    else
                    {
                        return (IsSuccess: true, User: null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, User: null);
        }

        /// <summary>
        /// Unlike GetActivatedUser, a non-OK status here returns false. Deserializing to object
        /// yields a parsed JSON token, which VerifyActivation reads through dynamic.
        /// </summary>
        private static async Task<(bool IsSuccess, dynamic User)> GetUserCompany(string companyName)
        {
            try
            {
                var requestUri = new Uri(ActivationRecources.AzureAPIBaseURL + "/GetCompany/" + companyName +
                    "?code=" + ActivationRecources.GetCompanyFunctionKey);

                using (var httpClient = new System.Net.Http.HttpClient())
                using (var resGetCompanyFunction = await httpClient.GetAsync(requestUri).ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (resGetCompanyFunction.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var resJson = await resGetCompanyFunction.Content.ReadAsStringAsync()
                                 .ConfigureAwait(continueOnCapturedContext: false);

                        object company = JsonConvert.DeserializeObject<object>(resJson);
                        return (IsSuccess: true, User: company);
                    }
                    else
                    {
                        return (IsSuccess: false, User: null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, User: null);
        }

        /// <summary>
        /// HttpWebRequest throws for error statuses, so such a response ends in the catch block and
        /// returns (false, null).
        /// </summary>
        private static async Task<(bool IsSuccess, IEnumerable<dynamic> ContactList)> GetContacts()
        {
            try
            {
                if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/GetContacts?code=" +
                ActivationRecources.GetContactsFunctionKey, UriKind.Absolute, out var requestUri))
                {
                    using (var webResponse = await HttpWebRequest.Create(requestUri).GetResponseAsync())
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var jsonSerializer = new JsonSerializer();
                        // Each element of the JSON array becomes a parsed token used through
                        // dynamic.
                        return (IsSuccess: true, jsonSerializer.Deserialize<ICollection<dynamic>>(jsonReader));
                    }
                }
                else
                {
                    Logger.LogMessage("Cannot create a Uri object from given URL.");
                    return (IsSuccess: false, ContactList: null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, ContactList: null);
        }

        /// <summary>
        /// Synchronous loader used by VerifyActivation; it returns (true, list) on a readable
        /// response and (false, null) on a bad URL or any exception.
        /// </summary>
        private static (bool IsSuccess, IEnumerable<dynamic> ContactList) GetRegions()
        {
            try
            {
                if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/GetRegions?code=" +
                ActivationRecources.GetRegionsFunctionKey, UriKind.Absolute, out var requestUri))
                {
                    using (var webResponse = GetResponse(requestUri))
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var jsonSerializer = new JsonSerializer();
                        return (IsSuccess: true, jsonSerializer.Deserialize<ICollection<dynamic>>(jsonReader));
                    }
                }
                else
                {
                    Logger.LogMessage("Cannot create a Uri object from given URL.");
                    return (IsSuccess: false, ContactList: null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, ContactList: null);
        }

        /// <summary>
        /// Same pattern as GetRegions, for the channels endpoint.
        /// </summary>
        private static (bool IsSuccess, IEnumerable<dynamic> ContactList) GetChannels()
        {
            try
            {
                if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/GetChannels?code=" +
                ActivationRecources.GetChannelsFunctionKey, UriKind.Absolute, out var requestUri))
                {
                    using (var webResponse = GetResponse(requestUri))
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var jsonSerializer = new JsonSerializer();
                        return (IsSuccess: true, jsonSerializer.Deserialize<ICollection<dynamic>>(jsonReader));
                    }
                }
                else
                {
                    Logger.LogMessage("Cannot create a Uri object from given URL.");
                    return (IsSuccess: false, ContactList: null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, ContactList: null);
        }

        /// <summary>
        /// Same pattern as GetRegions, for the countries endpoint.
        /// </summary>
        private static (bool IsSuccess, IEnumerable<dynamic> ContactList) GetCountries()
        {
            try
            {
                if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/GetCountries?code=" +
                ActivationRecources.GetCountriesFunctionKey, UriKind.Absolute, out var requestUri))
                {
                    using (var webResponse = GetResponse(requestUri))
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var jsonSerializer = new JsonSerializer();
                        return (IsSuccess: true, jsonSerializer.Deserialize<ICollection<dynamic>>(jsonReader));
                    }
                }
                else
                {
                    Logger.LogMessage("Cannot create a Uri object from given URL.");
                    return (IsSuccess: false, ContactList: null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, ContactList: null);
        }
       
        /// <summary>
        /// Same pattern as GetRegions, for the roles endpoint.
        /// </summary>
        private static (bool IsSuccess, IEnumerable<dynamic> ContactList) GetRoles()
        {
            try
            {
                if (Uri.TryCreate(ActivationRecources.AzureAPIBaseURL + "/GetRoles?code=" +
                ActivationRecources.GetRolesFunctionKey, UriKind.Absolute, out var requestUri))
                {
                    using (var webResponse = GetResponse(requestUri))
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var jsonSerializer = new JsonSerializer();
                        return (IsSuccess: true, jsonSerializer.Deserialize<ICollection<dynamic>>(jsonReader));
                    }
                }
                else
                {
                    Logger.LogMessage("Cannot create a Uri object from given URL.");
                    return (IsSuccess: false, ContactList: null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return (IsSuccess: false, ContactList: null);
        }

        /// <summary>
        /// Fails for a null user or a null code; an empty code still counts as present.
        /// </summary>
        private static bool TryGetUserUniqueAutodeskCode(User user, out string uniqueAutodeskCode)
        {
            uniqueAutodeskCode = user?.UniqueAutodeskCode;
            return uniqueAutodeskCode != null;
        }

        /// <summary>
        /// Requires a non-blank Revit login id; the comparison is an exact, case-sensitive string
        /// match.
        /// </summary>
        private static bool IsUserValid(string activationFileContent)
        {
            return !string.IsNullOrWhiteSpace(_application.LoginUserId) && _application.LoginUserId == activationFileContent;
        }

        /// <summary>
        /// Encrypts the code with the resource key and overwrites any existing file; any exception
        /// is logged and reported as false.
        /// </summary>
        private static bool TryWriteActivationFile(string uniqueAutodeskCode)
        {
            try
            {
                var encryptedUniqueAutodeskCode = StringCipher.Encrypt(uniqueAutodeskCode, ActivationRecources.ActivationFileEncryptionKey);
                System.IO.File.WriteAllText(_activationFilePath, encryptedUniqueAutodeskCode);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// A missing file is reported as success with null content, while a read or decrypt
        /// exception is reported as failure.
        /// </summary>
        private static (bool IsSuccess, string FileContent) TryReadActivationFile()
        {
            if (System.IO.File.Exists(_activationFilePath))
            {
                try
                {
                    var encryptedText = System.IO.File.ReadAllText(_activationFilePath);
                    var fileUserId = StringCipher.Decrypt(encryptedText, ActivationRecources.ActivationFileEncryptionKey);
                    return (IsSuccess: true, FileContent: fileUserId);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return (IsSuccess: false, FileContent: null);
                }
            }
            else
            {
                return (IsSuccess: true, FileContent: null);
            }
        }

        /// <summary>
        /// Update files download to the temp folder and the installed version comes from this
        /// assembly's version. Because a CheckForUpdateEvent handler is subscribed, AutoUpdater.NET
        /// passes the check result to that handler instead of showing its own dialog.
        /// </summary>
        private void RunAutoUpdate()
        {
            AutoUpdater.DownloadPath = System.IO.Path.GetTempPath();
            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.InstalledVersion = Assembly.GetExecutingAssembly().GetName().Version;
            AutoUpdater.Start(Update.SharedResources.Resource.GetVariable("AutoUpdateUrl"), Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Thread entry point that shows the update window and runs a dispatcher loop on this
        /// thread until the window closes.
        /// </summary>
        private void UpdateViewStartingPoint(object obj)
        {
            // The argument is the UpdateInfoEventArgs passed to Thread.Start by
            // AutoUpdaterOnCheckForUpdateEvent.
            var e = obj as UpdateInfoEventArgs;
            var viewModel = new UpdateViewModel(e.CurrentVersion, e.InstalledVersion.ToString(),
                e.DownloadURL);

            UpdateView updateView = new UpdateView();
            updateView.DataContext = viewModel;
            // Closing the window shuts the dispatcher down, which ends this thread.
            updateView.Closed += (sender, args) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            updateView.Show();
            // Blocks here, pumping this thread's messages, until the dispatcher shuts down.
            Dispatcher.Run();
        }

        /// <summary>
        /// Check errors are ignored without any message; only an available update opens a window.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.Error != null)
            {
                return;
            }
            if (args.IsUpdateAvailable)
            {
                // WPF windows need an STA thread, and marking it background keeps it from holding
                // the process open.
                Thread thread = new Thread(UpdateViewStartingPoint);
                {
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start(args);
                }
            }
        }

        /// <summary>
        /// Delete errors are logged and swallowed, so VerifyActivation goes on even if the old file
        /// remains.
        /// </summary>
        private static void DeleteActivationFile()
        {
            try
            {
                System.IO.File.Delete(_activationFilePath);
            }
            catch(Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        #endregion

        #region Expose Function
        /// <summary>
        /// Async void, so callers cannot await it or see its errors; all exceptions are caught here
        /// and shown as a connection error. It uses the UIResources address and key, not
        /// ActivationRecources.
        /// </summary>
        public static async void UpdateUserInfo(string uniqueAutodeskCode, bool termsChecked)
        {
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                var requestUri = new Uri(UIResources.AzureAPIBaseURL + "/UpdateUserTermsAndConditions?code=" +
                    UIResources.UpdateUserFunctionKey);

                // The flag is sent as text, e.g. true becomes "True".
                var body = new Dictionary<string, string>
                {
                    {"uniqueAutodeskCode", uniqueAutodeskCode },
                    {"termsAccepted", termsChecked.ToString() }
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(body, Formatting.Indented);
                using var resUpdateUserFunction = await httpClient.PostAsync(requestUri, new System.Net.Http.StringContent(json));

                if (resUpdateUserFunction.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Refreshes activation and User from the API before the local terms value is
                    // set.
                    await GetInstance().VerifyActivation(false);
                    // Set after the refresh, so it holds the value just posted.
                    User.TermsAccepted = termsChecked.ToString();
                }
                else
                {
                    // Blocks on .Result to read the error body, which is shown along with the
                    // status code.
                    Message.ShowError(resUpdateUserFunction.StatusCode.ToString(), resUpdateUserFunction.Content.ReadAsStringAsync().Result, "Error");
                }


            }
            catch (Exception ex)
            {
                Message.ShowError("Unable to update User Settings.\nPlease check your internet connection.");
                Logger.LogException(ex);
            }

        }
        #endregion
    }
}
