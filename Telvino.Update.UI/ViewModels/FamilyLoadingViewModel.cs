/*
 * Downloads the files of a set of library items into the current region's local family storage
 * folder on a background task, and reports progress for a loading or syncing window. The
 * constructor starts the work at once. Parallel.ForEach runs DownloadFile for up to ten items at a
 * time, and each item raises FamilyLoadingProgressChanged, which this view model handles itself to
 * advance the counter and the status text. Failures for each item are gathered in two bags and
 * logged together once all items have finished. After a one-second pause the data source is
 * adjusted for the items and FamilyLoadingCompleted is raised.
 */
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Events;
using Telvino.Update.UI.Models;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.Activation;
using Authorization = Telvino.Update.Activation.Authorization;

namespace Telvino.Update.UI.ViewModels
{
    public class FamilyLoadingViewModel : BindableBase
    {
        private string _progressStatus = string.Empty;
        private string _progressingFile = string.Empty;
        /// <summary>
        /// Starts at 1 because the progress handler shows the current value and then increments it,
        /// so with 3 items the status reads 1, 2 and 3 of 3, and the field ends at 4.
        /// </summary>
        private int _progressValue = 1;
        private int _progressMaximum;
        private Visibility _progressVisibility = Visibility.Hidden;
        private DelegateCommand<IClosable> _cancelCommand;
        /// <summary>
        /// Makes parallel downloads read a response body and write its file one at a time.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Guards progress updates. The skip path takes this lock and then raises the event, and
        /// the handler takes the same lock again on the same thread, which a reentrant C# lock
        /// allows.
        /// </summary>
        private readonly object _lockerNewFamilyLoadMode = new object();

        //events
        public event EventHandler FamilyLoadingCompleted;
        public event EventHandler<FamilyLoadingProgressChangedEventArgs> FamilyLoadingProgressChanged;

        public string Title { get; }
        public string ProgressStatus { get => _progressStatus; set => SetProperty(ref _progressStatus, value); }
        public string ProgressingFile { get => _progressingFile; set => SetProperty(ref _progressingFile, value); }
        public int ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }
        public int ProgressMaximum { get => _progressMaximum; set => SetProperty(ref _progressMaximum, value); }
        public Visibility ProgressVisibility { get => _progressVisibility; set => SetProperty(ref _progressVisibility, value); }
        /// <summary>
        /// Static, so it is shared by every instance. It is set true in the constructor and false
        /// when the task completes or faults.
        /// </summary>
        public static bool IsLoading { get; set; }
        public bool IsFamilyLoadingCompleted { get; protected set; }

        public FamilyLoadingMode CurrentFamilyLoadingMode { get; private set; }

        public FamilyLoadingViewModel(LibraryItem[] libraryItemsToDownload, FamilyLoadingMode mode = FamilyLoadingMode.Synchronize)
        {
            // The local library items JSON is refreshed only when the region's family storage
            // config file exists.
            if (System.IO.File.Exists(UIResources.RegionFamilyStorageConfigPath(Authorization.Region)))
            {
                DataSource.UpdateLocalLibraryItemsJson();
            }

            CurrentFamilyLoadingMode = mode;
            Title = mode == FamilyLoadingMode.LazyFamilyLoading ? "Loading Progress..." : "Syncing Progress...";
            _progressStatus = mode == FamilyLoadingMode.LazyFamilyLoading ? "Loading, please wait!" : "Syncing, please wait!";
            IsLoading = true;
            // Replaces the shared static source on each construction. Its token goes into
            // ParallelOptions, so after cancellation Parallel.ForEach starts no more items and
            // throws, which faults the task and sends control to the OnlyOnFaulted continuation.
            CancellationTokenSource = new CancellationTokenSource();
            try
            {
                // Task.Run returns immediately, so the constructor finishes before any download
                // does, and the property setters below run on a pool thread.
                Task.Run(async () =>
                {
                    // With an empty array no handler is subscribed and the progress bar stays
                    // hidden, so the task goes straight to the completion status.
                    if (libraryItemsToDownload.Length > 0)
                    {
                        this.FamilyLoadingProgressChanged += FamilyLoadingViewModel_FamilyLoadingProgressChanged;
                        ProgressMaximum = libraryItemsToDownload.Length;
                        ProgressVisibility = Visibility.Visible;

                        ConcurrentBag<LibraryItem> getResponseFailuresBag = new ConcurrentBag<LibraryItem>();
                        ConcurrentBag<LibraryItem> writeFileFailuresBag = new ConcurrentBag<LibraryItem>();
                        ParallelOptions parallelOptions = new ParallelOptions
                        {
                            MaxDegreeOfParallelism = 10,
                            CancellationToken = CancellationTokenSource.Token
                        };
                        // Blocks the background thread until every item has been processed or
                        // cancellation stops the loop.
                        Parallel.ForEach(libraryItemsToDownload, parallelOptions, li =>
                        {
                            var c = DownloadFile(li, mode);
                            bool hasGetResonseFailure = c.getResonseFailure;
                            bool hasWriteFileFailure = c.writeFileFailure;
                            if (hasGetResonseFailure)
                            {
                                getResponseFailuresBag.Add(li);
                            }

                            if (hasWriteFileFailure)
                            {
                                writeFileFailuresBag.Add(li);
                            }
                        });

                        bool hasGetResponseFailures = getResponseFailuresBag.Any();
                        bool hasWriteFileFailures = writeFileFailuresBag.Any();
                        //send error notification if error encountered
                        if (hasGetResponseFailures || hasWriteFileFailures)
                        {
                            // The message depends on which bags are non-empty: both give the
                            // combined text, only response failures give the download text, and
                            // otherwise the write text is used. The exception is logged, not
                            // thrown, so completion still follows.
                            Logger.LogException(new Exception(
                                $"{(hasGetResponseFailures && hasWriteFileFailures ? "Some families cannot be downloaded from server and written to local drive." :
                                    hasGetResponseFailures ? "Some families cannot be downloaded from server." : "Some families cannot be written to local drive.")} Region {Authorization.Region}."));
                        }
                    }

                    ProgressStatus = mode == FamilyLoadingMode.LazyFamilyLoading ? "Family Loading Completed!" : "Family Syncing Completed!";
                    IsFamilyLoadingCompleted = true;
                    // Keeps the completion text on screen for one second before the completion
                    // event is raised.
                    await Task.Delay(1000);
                    // after delay
                    DataSource.AdjustCurrentStateLibraryItems(libraryItemsToDownload);
                    FamilyLoadingCompleted?.Invoke(this, new EventArgs());
                    IsLoading = false;
                }).ContinueWith(task =>
                {
                    // A failure inside the task is reported here; the loading ends as if completed.
                    Logger.LogException(task.Exception.InnerException);
                    Message.ShowError(task.Exception.InnerException.Message);
                    IsLoading = false;
                    FamilyLoadingCompleted?.Invoke(this, new EventArgs());
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Message.ShowError(ex.Message);
            }
        }

        private void FamilyLoadingViewModel_FamilyLoadingProgressChanged(object sender, FamilyLoadingProgressChangedEventArgs e)
        {
            // Items finish on parallel threads, so the counter is read and raised under the lock.
            lock (_lockerNewFamilyLoadMode)
            {
                ProgressingFile = e.Name;
                // The postfix increment puts the value into the text before advancing it.
                ProgressStatus = $"Completed {ProgressValue++} of {ProgressMaximum} library items.";
            }
        }

        public ICommand Cancel
        {
            get
            {
                // Created once per instance. Whether it can execute depends on the shared static
                // token source.
                if (_cancelCommand == null)
                    _cancelCommand = new DelegateCommand<IClosable>(ExecuteCancelCommand, CanExecuteCancelCommand);

                return _cancelCommand;
            }
        }

        public static CancellationTokenSource CancellationTokenSource { get; private set; }

        public BitmapSource PanelImage => SharedResources.ResourcesManager.Icons.PanelImage;

        private void ExecuteCancelCommand(IClosable window)
        {
            // Closes the window passed as the command parameter, if there is one.
            CloseWindow(window);
        }

        private bool CanExecuteCancelCommand(IClosable window)
        {
            return CancellationTokenSource.IsCancellationRequested == false;
        }

        private void CloseWindow(IClosable window)
        {
            if (window != null)
            {
                window.Close();
            }
        }

        //Returns tuple. Item1 is true if file cannot be downloaded from the server. Item2 is true if file cannot be written locally.
        private (bool getResonseFailure, bool writeFileFailure) DownloadFile(LibraryItem libraryItem, FamilyLoadingMode mode)
        {
            // The first flag means a response could not be fetched, and the second means a file
            // could not be written. Both can be true for one item.
            bool getResonseFailure = false;
            bool writeFileFailure = false;
            // Only LazyFamilyLoading mode skips items already loaded. Any other mode downloads every
            // item again.
            if (mode == FamilyLoadingMode.LazyFamilyLoading && libraryItem.IsLoaded == true)
            {
                lock (_lockerNewFamilyLoadMode) //lock for the sake of progressbar
                {
                    FamilyLoadingProgressChanged?.
                    Invoke(this, new FamilyLoadingProgressChangedEventArgs { Name = libraryItem.Name + " - SKIPPING [LOADED]." });
                    // The 80 ms pause inside the lock makes skipped items advance the progress bar
                    // one at a time, at a visible pace.
                    Thread.Sleep(80);
                }
                return (getResonseFailure, writeFileFailure);
            }

            // Four links in a fixed order. Null links are skipped, so an item with only an RFA
            // link downloads one file.
            string[] urls = new[] { libraryItem.RfaFileLink, libraryItem.TxtFileLink, libraryItem.PreviewImageLink, libraryItem.CsvFileLink };
            try
            {
                foreach (var url in urls)
                {
                    if (url == null) continue;

                    // The local name is the last segment of the URL, so two links ending in the
                    // same file name write to the same path in the storage folder.
                    string filePath = Path.Combine(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion), Path.GetFileName(url));

                    // If creating the request or getting the response throws, control goes to the
                    // outer catch, and the item's remaining URLs are not fetched.
                    using (var reader = new BinaryReader(WebRequest.Create(url).GetResponse().GetResponseStream()))
                    {
                        lock (_locker)
                        {
                            var fileContent = ReadAllBytes(reader);
                            try
                            {
                                // A write failure is flagged. The remaining files are still
                                // fetched, but the item is not marked loaded.
                                File.WriteAllBytes(filePath, fileContent);
                            }
                            catch
                            {
                                writeFileFailure = true;
                            }
                        }
                        reader.Close();
                    }
                }
                    
                // Raised once per item after all of its links, even when a write failed.
                FamilyLoadingProgressChanged?.Invoke(this, new FamilyLoadingProgressChangedEventArgs { Name = libraryItem.Name });
                // An item counts as loaded only if every file write succeeded.
                libraryItem.IsLoaded = !writeFileFailure;
            }
            catch (Exception) //set libraryItem as error/false if there is an error while getting any kind of response (whether txt, rfa, png) from the url)
            {
                // Files already written for this item before the failure stay on disk.
                FamilyLoadingProgressChanged?.Invoke(this, new FamilyLoadingProgressChangedEventArgs { Name = libraryItem.Name + " - FAILED." });
                libraryItem.IsLoaded = false;
                getResonseFailure = true;
            }
            return (getResonseFailure, writeFileFailure);
        }

        /// <summary>
        /// Copies the stream in 4096-byte chunks until Read returns 0. A 10,000-byte body is read
        /// as 4096, 4096 and 1808 bytes, then 0.
        /// </summary>
        private static byte[] ReadAllBytes(BinaryReader reader)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[4096];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, count);
                return ms.ToArray();
            }
        }

    }
}
