/*
 * Launches the family loader in a window of its own on a separate STA thread, then closes the
 * window that started it. The command snapshots the library items to download, and the loader
 * thread builds the loading view model and view, then runs its own dispatcher loop. When loading
 * completes, the local library JSON is updated and the loader window is closed through its
 * dispatcher. Its Closed handler clears the static synchronizing flag, runs storage cleanup and a
 * full state reset, and shuts the loop down so the thread ends.
 */
using System.Collections.Generic;
using Prism.Commands;
using Prism.Mvvm;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Views;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Windows;
using Telvino.Update.Activation;

namespace Telvino.Update.UI.ViewModels
{
    public class LibraryManagerViewModel : BindableBase
    {
        /// <summary>
        /// Built on the first read of LoadFamilies and reused afterwards, so every binding gets the
        /// same command instance.
        /// </summary>
        private DelegateCommand<IClosable> _loadFamiliesCommand;

        /// <summary>
        /// Created on the loader thread and read later by the completion and Closed handlers, which
        /// reach the window through its own Dispatcher.
        /// </summary>
        private FamilyLoadingView _familyLoadingView;

        public List<FamilyTreeViewItem> FamilyTreeViewItems
        {
            get { return DataSource.FamilyTreeViewItems; }
        }

        /// <summary>
        /// Command to launch loader ui and download selected Families
        /// </summary>
        public ICommand LoadFamilies
        {
            get
            {
                if (_loadFamiliesCommand == null)
                {
                    _loadFamiliesCommand = new DelegateCommand<IClosable>(
                      ExecuteLoadFamiliesCommand,
                      CanExecuteLoadFamiliesCommand
                      );
                }
                return _loadFamiliesCommand;
            }
        }

        /// <summary>
        /// This is for panel image
        /// </summary>
        public BitmapSource PanelImage
        {
            get { return ResourcesManager.Icons.PanelImage; }
        }

        /// <summary>
        /// Static, so every instance shares it: it is true from the moment loading is launched
        /// until the loader window closes.
        /// </summary>
        public static bool IsSynchronizing { get; private set; }

        private void ExecuteLoadFamiliesCommand(IClosable window)
        {
            IsSynchronizing = true;
            // ToArray fixes the selection on the calling thread before the loader thread starts,
            // so the loader works on this snapshot.
            var selectedLibraryItems = DataSource.GetLibraryItemsToDownload().ToArray();

            Thread thread = new Thread(FamilyLoadingViewStartingPoint);
            // WPF windows need a single-threaded apartment, so this must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start(selectedLibraryItems);
            CloseWindow(window);
        }

        private void FamilyLoadingViewStartingPoint(object obj)
        {
            LibraryItem[] selectedLibraryItems = obj as LibraryItem[];
            Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion));
            FamilyLoadingViewModel familyLoadingViewModel = new FamilyLoadingViewModel(selectedLibraryItems, FamilyLoadingMode.LazyFamilyLoading);
            familyLoadingViewModel.FamilyLoadingCompleted += FamilyLoadingViewModel_FamilyLoadingCompleted;
            _familyLoadingView = new FamilyLoadingView();
            _familyLoadingView.DataContext = familyLoadingViewModel;
            _familyLoadingView.Closed += FamilyLoadingView_Closed;
            _familyLoadingView.Show();

            // Blocks this thread in a message loop so the loader window stays responsive; it
            // returns only after the Closed handler calls BeginInvokeShutdown.
            System.Windows.Threading.Dispatcher.Run();
        }

        private void FamilyLoadingView_Closed(object sender, System.EventArgs e)
        {
            _familyLoadingView.Closed -= FamilyLoadingView_Closed;
            IsSynchronizing = false;
            DataSource.FamilyStorageGarbageCollector();
            DataSource.FullApplicationStateReset();
            // Ends the loader thread's message loop, so the thread finishes.
            _familyLoadingView.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        }

        private void CloseWindowSafe(Window window)
        {
            // Close must run on the thread that owns the window; from any other thread the call is
            // marshalled to that window's dispatcher and waited for.
            if (window.Dispatcher.CheckAccess())
            {
                window.Close();
            }
            else
            {
                window.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(window.Close));
            }
        }

        /// <summary>
        /// Decide whether Load works.
        /// </summary>
        private bool CanExecuteLoadFamiliesCommand(IClosable window)
        {
            return FamilyTreeViewItems.Count > 0;
        }

        /// <summary>
        /// Closing the window.
        /// </summary>
        private void CloseWindow(IClosable window)
        {
            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Trigger after loading is done, to reset the UI.
        /// </summary>
        public void ResetFamilyTreeView()
        {
            DataSource.FamilyTreeViewRelatedFieldsReset();
        }

        private void FamilyLoadingViewModel_FamilyLoadingCompleted(object sender, System.EventArgs e)
        {
            DataSource.UpdateLocalLibraryItemsJson();
            CloseWindowSafe(_familyLoadingView);
        }
    }
}
