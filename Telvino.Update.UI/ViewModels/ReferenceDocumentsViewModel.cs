/*
 * Backs the reference documents window for one family: it fetches the family's document list when
 * constructed, lets the user open one document or download the selection into a chosen folder, and
 * sets the visibility and enabled flags the view binds to. The constructor starts the list fetch
 * without waiting, so the spinner stays visible until the fetch ends and either the list or the
 * "no documents" notice is shown. Downloads run one after another on a pool thread, and progress
 * is reported back as a count that the view reads as "done/total". Opening a document first
 * downloads it to the temp folder and then hands the file to the shell.
 */
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Telvino.Update.UI.Models;
using System.Windows;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Telvino.Update.SharedResources;
using System.Threading.Tasks;
using System;
using System.Net;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.UI.Data;

namespace Telvino.Update.UI.ViewModels
{
    public class ReferenceDocumentsViewModel : BindableBase
    {
        public BitmapSource PanelImage { get; set; }

        public BitmapSource LoadingSpinner { get; set; }

        public string FamilyName { get; set; }

        public ICommand DownloadDocumentsCommand { get; set; }

        private ICommand _openSingleDocumentCommand;

        private Visibility _noDocumentsAvailable;
        public Visibility NoDocumentsAvailable
        {
            get { return _noDocumentsAvailable; }
            set { SetProperty(ref _noDocumentsAvailable, value); }
        }

        private int _downloadProgress;
        public int DownloadProgress
        {
            get { return _downloadProgress; }
            set
            {
                SetProperty(ref _downloadProgress, value);
                // Rebuilt on every set from the current selection size; for example, progress 2
                // with three selected documents gives "2/3".
                DownloadProgressString = $"{DownloadProgress}/{SelectedDocuments.Count}";
            }
        }

        private string _downloadProgressString;
        public string DownloadProgressString
        {
            get { return _downloadProgressString; }
            set { SetProperty(ref _downloadProgressString, value); }
        }

        private Visibility _progressCircleVisibility;
        public Visibility ProgressCircleVisibility
        {
            get { return _progressCircleVisibility; }
            set { SetProperty(ref _progressCircleVisibility, value); }
        }

        private Visibility _loadingSpinnerVisibility;
        public Visibility LoadingSpinnerVisibility
        {
            get { return _loadingSpinnerVisibility; }
            set { SetProperty(ref _loadingSpinnerVisibility, value); }
        }

        private bool _isListBoxEnabled;

        public bool IsListBoxEnabled
        {
            get { return _isListBoxEnabled; }
            set { SetProperty(ref _isListBoxEnabled, value); }
        }

        private bool _downloadButtonEnabled;

        public bool DownloadButtonEnabled
        {
            get { return _downloadButtonEnabled; }
            set { SetProperty(ref _downloadButtonEnabled, value); }
        }


        private List<ReferenceDocumentItem> _referenceDocuments;
        public List<ReferenceDocumentItem> ReferenceDocuments
        {
            get { return _referenceDocuments; }
            set { SetProperty(ref _referenceDocuments, value); }
        }

        private List<ReferenceDocumentItem> _selectedDocuments;
        public List<ReferenceDocumentItem> SelectedDocuments
        {
            get { return _selectedDocuments; }
            // Unlike the other properties, this setter raises no change notification for the list
            // itself; it only switches DownloadButtonEnabled, to true for a non-empty list and
            // false for an empty one. A null value throws, since Count is read without a check.
            set
            {
                _selectedDocuments = value;
                if (value.Count > 0)
                {
                    DownloadButtonEnabled = true;
                }
                else
                {
                    DownloadButtonEnabled = false;
                }
            }
        }

        /// <summary>
        /// Shows the spinner while the family's document list is fetched; the list stays disabled
        /// for download until something is selected.
        /// </summary>
        public ReferenceDocumentsViewModel(FamilyItem family)
        {
            FamilyName = family.Name;
            PanelImage = ResourcesManager.Icons.PanelImage;
            LoadingSpinner = ResourcesManager.Icons.LoadingSpinner;
            DownloadDocumentsCommand = new DelegateCommand<IClosable>(SelectSaveFolder);
            ReferenceDocuments = new List<ReferenceDocumentItem>();
            // Assigning through the setter also sets DownloadButtonEnabled to false, so
            // downloading starts disabled.
            SelectedDocuments = new List<ReferenceDocumentItem>();
            NoDocumentsAvailable = Visibility.Hidden;
            ProgressCircleVisibility = Visibility.Hidden;
            LoadingSpinnerVisibility = Visibility.Visible;
            IsListBoxEnabled = true;

            // Started without awaiting (async void), so the constructor returns while the list is
            // still being fetched.
            LoadReferenceDocuments(family);
        }

        /// <summary>
        /// A family without a library entry or a failed request gives an empty list, shown as "no
        /// documents".
        /// </summary>
        private async void LoadReferenceDocuments(FamilyItem family)
        {
            try
            {
                using (WebResponse response = await DataSource.GetReferenceDocuments(family))
                {
                    // Replaces the empty list set in the constructor only when the response is
                    // read without error.
                    ReferenceDocuments = DataSource.ReadReferenceDocumentStream(response.GetResponseStream()).ToList();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            // Runs whether or not the fetch failed, so the spinner is hidden afterwards in both
            // cases.
            NoDocumentsAvailable = ReferenceDocuments.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            LoadingSpinnerVisibility = Visibility.Hidden;
        }

        #region "Commands"
        /// <summary>
        /// Lets the user pick a folder and downloads the selected documents into it.
        /// </summary>
        public void SelectSaveFolder(IClosable window)
        {
            using WindowsAPICodePack.Dialogs.CommonOpenFileDialog dialog = new WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dialog.IsFolderPicker = true;

            // Cancelling the dialog downloads nothing.
            if (dialog.ShowDialog() == WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
                // With a folder picker, the first name is the chosen folder path.
                string folderPath = dialog.FileNames.FirstOrDefault();
                DownloadDocuments(SelectedDocuments, folderPath);
            }
        }

        /// <summary>
        /// Command to open a single reference document.
        /// </summary>
        public ICommand OpenSingleDocumentCommand
        {
            get
            {
                if (_openSingleDocumentCommand == null)
                {
                    _openSingleDocumentCommand = new DelegateCommand(
                        OpenSingleDocument,
                        CanExecuteSingleDocCommand
                        );
                }
                return _openSingleDocumentCommand;
            }
        }
        #endregion


        /// <summary>
        /// Opens a single reference document.
        /// </summary>
        private void OpenSingleDocument()
        {
            string tempPath = System.IO.Path.GetTempPath().ToString();
            // The trailing backslash from GetTempPath is removed before the folder is passed to
            // Download; only the first selected document is used.
            SelectedDocuments.FirstOrDefault().Download(tempPath.TrimEnd('\\'));

            try
            {
                // UseShellExecute makes the system open the file with the application associated
                // with its type; only this launch is inside the try, and its errors are shown to
                // the user in a message box.
                Process.Start(new ProcessStartInfo(Path.Combine(tempPath, SelectedDocuments.FirstOrDefault().Name).ToString()) { UseShellExecute = true });
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private bool CanExecuteSingleDocCommand()
        {
            // Enabled only while a document is selected.
            return SelectedDocuments?.Any() == true;
        }

        /// <summary>
        /// Downloads the selected documents to the specified save path.
        /// </summary>
        private async void DownloadDocuments(List<ReferenceDocumentItem> selectedDocuments, string folderPath)
        {
            // Disabling the list keeps the selection from being changed in the view while the loop
            // runs.
            IsListBoxEnabled = false;
            ProgressCircleVisibility = Visibility.Visible;
            LoadingSpinnerVisibility = Visibility.Visible;
            DownloadProgress = 0;
            IProgress<int> downloadProgress;

            // Progress<int> captures the UI synchronization context here, so the callback that
            // sets DownloadProgress runs on the UI thread even though Report is called from the
            // pool thread.
            downloadProgress = new Progress<int>(value =>
            {
                DownloadProgress = value;
            });

            //  Non-parallel DownLoad
            await Task.Run(() =>
            {
                int progress = 0;
                foreach (var referenceDocument in selectedDocuments)
                {
                    // The count is reported before each download, so it names the document in
                    // progress: while the first of three documents downloads, the view shows 1/3.
                    progress++;
                    downloadProgress.Report(progress);
                    referenceDocument.Download(folderPath);
                }
            });

            // Restores the idle state set up in the constructor, with progress back at zero.
            IsListBoxEnabled = true;
            ProgressCircleVisibility = Visibility.Hidden;
            LoadingSpinnerVisibility = Visibility.Hidden;
            DownloadProgress = 0;
        }
    }
}
