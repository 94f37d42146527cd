/*
 * Runs a WPF update prompt for a newer version. The constructor fills in the message and shows the
 * Yes/No buttons. Cancel may record the offered version as skipped with the AutoUpdater
 * persistence provider, then closes the window. YesDownload hides those buttons, shows a spinner
 * and downloads the installer into the temp folder on a background task. A continuation then shows
 * the OK button and either reports failure or registers a process-exit handler, so the downloaded
 * installer is launched only after the host process shuts down.
 */
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.SharedResources;
using AutoUpdaterDotNET;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Telvino.AutoUpdate.ViewModel
{
    ///<Summary>
    ///View model for the update notification and download window `UpdateView`
    ///</Summary>
    public class UpdateViewModel : BindableBase
    {

        /// <summary>
        /// These three visibilities move the window through its phases: the prompt shows Yes/No,
        /// the download shows the spinner, and the result shows OK.
        /// </summary>
        Visibility _loadingSpinnerVisibility;
        Visibility _yesNoButtonVisibility;
        Visibility _okButtonVisibility;
        DelegateCommand<IClosable> _cancelCommand;
        DelegateCommand<IClosable> _yesCommand;
        string _progressStatus = string.Empty;
        string _currentVersion;
        string _installedVersion;
        string _downloadURL;
        bool _dontShowAgain;

        public string Title { get; }
        public static bool IsLoading { get; set; }
        public string ProgressStatus
        {
            get { return _progressStatus; }
            set { SetProperty(ref _progressStatus, value); }

        }
        public Visibility LoadingSpinnerVisibility
        {
            get { return _loadingSpinnerVisibility; }
            set { SetProperty(ref _loadingSpinnerVisibility, value); }
        }
        public Visibility YesNoButtonVisibility
        {
            get { return _yesNoButtonVisibility; }
            set { SetProperty(ref _yesNoButtonVisibility, value); }
        }
        public Visibility OkButtonVisibility
        {
            get { return _okButtonVisibility; }
            set { SetProperty(ref _okButtonVisibility, value); }
        }

        /// <summary>
        /// The setter raises no change notification; the value is read only when Cancel runs.
        /// </summary>
        public bool DontShowAgain
        {
            get { return _dontShowAgain; }
            set { _dontShowAgain = value; }
        }
        public ICommand Cancel
        {
            get
            {
                // The command is created on first access and then reused for later bindings.
                _cancelCommand ??= new DelegateCommand<IClosable>(ExecuteCancelCommand);
                return _cancelCommand;
            }
        }
        public ICommand YesDownload
        {
            get
            {
                _yesCommand ??= new DelegateCommand<IClosable>(ExecuteYesDownloadCommand);
                return _yesCommand;
            }
        }

        public static CancellationTokenSource CancellationTokenSource { get; private set; }
        public BitmapSource PanelImage { get { return ResourcesManager.Icons.PanelImage; } }

        /// <summary>
        /// currentVersion must be in a form that System.Version can parse, such as "2.1.0", because
        /// SkipAutoUpdate converts it; a value like "v2.1" would throw there.
        /// </summary>
        public UpdateViewModel(string currentVersion, string installedVersion, string downloadURL)
        {
            _currentVersion = currentVersion;
            _installedVersion = installedVersion;
            _downloadURL = downloadURL;
            ProgressStatus = $"There is a new {_currentVersion} version of Telvino Toolbar available. You are using version {_installedVersion}. Do you want to update the application now?";
            Title = "Telvino Toolbar update available";
            YesNoButtonVisibility = Visibility.Visible;
            OkButtonVisibility = Visibility.Collapsed;
            LoadingSpinnerVisibility = Visibility.Collapsed;
        }
        void ExecuteCancelCommand(IClosable window)
        {
            // Skipping applies only while the Yes/No buttons are visible, so cancelling after a
            // download has started does not mark the version as skipped.
            if (DontShowAgain && YesNoButtonVisibility == Visibility.Visible)
                SkipAutoUpdate();

            window?.Close();
        }
        public void SkipAutoUpdate()
        {
            AutoUpdater.PersistenceProvider.SetSkippedVersion(new Version(_currentVersion));
        }
        void UpdateInstallerFileDownload(string downloadedInstallerPath)
        {
            using (WebClient webClient = new())
            {
                // The local file name is the last segment of the URL, so a URL ending in
                // /Setup.msi is saved as Setup.msi in the temp folder.
                downloadedInstallerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(_downloadURL));
                webClient.DownloadFile(_downloadURL, downloadedInstallerPath);
            }
        }
        void DownloadUpdate()
        {
            YesNoButtonVisibility = Visibility.Collapsed;
            LoadingSpinnerVisibility = Visibility.Visible;
            ProgressStatus = "Downloading...";
            try
            {
                string downloadedInstallerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(_downloadURL));
                // The task is created cold and started explicitly, and the continuation is
                // attached after it starts; it still runs once the download finishes.
                Task startDownload = new(() => UpdateInstallerFileDownload(downloadedInstallerPath));
                startDownload.Start();
                startDownload.ContinueWith((download) =>
                {
                    LoadingSpinnerVisibility = Visibility.Collapsed;
                    OkButtonVisibility = Visibility.Visible;
                    // A faulted task wraps the error in an AggregateException, so the inner
                    // exception is the one that is logged.
                    if (download.IsFaulted)
                        Logger.LogException(download.Exception.InnerException);
                    if (!download.IsFaulted && File.Exists(downloadedInstallerPath))
                    {
                        // The installer starts on process exit rather than immediately, which
                        // matches the message asking the user to close Revit first.
                        AppDomain.CurrentDomain.ProcessExit += new EventHandler((sender, eventArgs) =>
                        {
                            System.Diagnostics.Process.Start(downloadedInstallerPath);
                        });
                        ProgressStatus = "Telvino Toolbar " + _currentVersion + " download complete! Please close Autodesk Revit to continue...";
                    }
                    else
                        ProgressStatus = "Telvino Toolbar " + _currentVersion + " download failed.";
                });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                OkButtonVisibility = Visibility.Visible;
                LoadingSpinnerVisibility = Visibility.Collapsed;
                ProgressStatus = "Telvino Toolbar " + _currentVersion + " download failed.";
            }
        }
        void ExecuteYesDownloadCommand(IClosable window)
        {
            // The window is not closed here, so it stays open to show the download progress and
            // then the OK button.
            DownloadUpdate();
        }
    }
    ///<Summary>
    ///Interface for classes that implmenet `IClosable`, so that the implementation has a `Close()` method
    ///</Summary>
    public interface IClosable
    {
        void Close();
    }
}
