using Autodesk.Revit.UI;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.Views;

namespace Telvino.Update.UI.ViewModels
{
    /// <summary>
    /// The Hanger Panel (family browser) pane: lists the loaded families, filters them by name,
    /// keeps favourites, places or swaps a family in the project, adds and removes the user's own
    /// families, and synchronises the library with the server.
    /// </summary>
    public class ReorganizeFamiliesPageModel : BindableBase
    {
        private readonly ExternalEventHandler _externalEventHandler;
        private readonly Dispatcher _dispatcher;
        private FamilyLoadingView _familyLoadingView;
        private List<FamilyItem> _families = new List<FamilyItem>();
        private List<FamilyItem> _favoriteFamilies = new List<FamilyItem>();
        private string _searchText;
        private DelegateCommand _favoriteControlCommand;
        private DelegateCommand _searchFamiliesCommand;
        private DelegateCommand _synchronizeCommand;
        private DelegateCommand _addUserFamilyCommand;
        private DelegateCommand<FamilyItem> _placeFamilyCommand;
        private DelegateCommand<FamilyItem> _removeUserFamilyCommand;

        /// <summary>
        /// The pane's model, once it was made. Made once, at the add-in's start.
        /// </summary>
        public static ReorganizeFamiliesPageModel Instance { get; private set; }

        /// <summary>
        /// Set while a synchronisation runs; cleared when its loader window closes.
        /// </summary>
        public static bool IsSynchronizing { get; private set; }

        /// <summary>
        /// The handler places or swaps families in Revit; it must be made in the API context.
        /// </summary>
        public ReorganizeFamiliesPageModel(ExternalEventHandler externalEventHandler)
        {
            _externalEventHandler = externalEventHandler;
            _dispatcher = Dispatcher.CurrentDispatcher;
            // A reset of the application state (after a load or sync) drops LoadedFamilyItems;
            // the lists are then read anew.
            DataSource.StaticPropertyChanged += DataSource_StaticPropertyChanged;
            LoadFamilies();
            Instance = this;
        }

        /// <summary>
        /// The loaded families whose name holds the search text.
        /// </summary>
        public List<FamilyItem> Families
        {
            get => _families;
            private set => SetProperty(ref _families, value);
        }

        /// <summary>
        /// Assigning the list makes it the favourites the library state is built with.
        /// </summary>
        public List<FamilyItem> FavoriteFamilies
        {
            get => _favoriteFamilies;
            set
            {
                SetProperty(ref _favoriteFamilies, value);
                DataSource.SetFavoriteFamilies(value);
            }
        }

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        /// <summary>
        /// Saves the favourites into the local library files. Not while a synchronisation
        /// rewrites them.
        /// </summary>
        public ICommand FavoriteControl => _favoriteControlCommand ??= new DelegateCommand(SaveFavorites, () => !IsSynchronizing);

        public ICommand SearchFamilies => _searchFamiliesCommand ??= new DelegateCommand(FilterFamilies);

        public ICommand Synchronize => _synchronizeCommand ??= new DelegateCommand(() => SynchronizeFamilies(false));

        public ICommand AddUserFamily => _addUserFamilyCommand ??= new DelegateCommand(AddUserFamilyFromFile);

        public ICommand PlaceFamily => _placeFamilyCommand ??= new DelegateCommand<FamilyItem>(PlaceOrSwapFamily);

        public ICommand RemoveUserFamily => _removeUserFamilyCommand ??= new DelegateCommand<FamilyItem>(RemoveUserFamilyItem);

        /// <summary>
        /// Downloads the library's families again in a loader window on its own thread: the loaded
        /// ones, or every family of the library (the first run after install has none loaded).
        /// Nothing starts while another load or synchronisation runs.
        /// </summary>
        public void SynchronizeFamilies(bool allFamilies)
        {
            if (IsSynchronizing || FamilyLoadingViewModel.IsLoading || LibraryManagerViewModel.IsSynchronizing)
                return;

            IsSynchronizing = true;
            // The server list is read anew, so the families come at their latest links.
            DataSource.FamilyTreeViewRelatedFieldsReset();
            LibraryItem[] libraryItems = DataSource.CurrentStateLibraryItems
                .Where(li => allFamilies || li.IsLoaded == true)
                .ToArray();

            Thread thread = new Thread(FamilyLoadingViewStartingPoint);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start(libraryItems);
        }

        private void FamilyLoadingViewStartingPoint(object obj)
        {
            LibraryItem[] libraryItems = obj as LibraryItem[];
            Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion));
            FamilyLoadingViewModel familyLoadingViewModel = new FamilyLoadingViewModel(libraryItems, FamilyLoadingMode.Synchronize);
            familyLoadingViewModel.FamilyLoadingCompleted += FamilyLoadingViewModel_FamilyLoadingCompleted;
            _familyLoadingView = new FamilyLoadingView();
            _familyLoadingView.DataContext = familyLoadingViewModel;
            _familyLoadingView.Closed += FamilyLoadingView_Closed;
            _familyLoadingView.Show();

            Dispatcher.Run();
        }

        private void FamilyLoadingViewModel_FamilyLoadingCompleted(object sender, EventArgs e)
        {
            // Written before the window closes, because closing resets the application state.
            DataSource.UpdateLocalLibraryItemsJson();
            _familyLoadingView.Dispatcher.Invoke(_familyLoadingView.Close);
        }

        private void FamilyLoadingView_Closed(object sender, EventArgs e)
        {
            _familyLoadingView.Closed -= FamilyLoadingView_Closed;
            IsSynchronizing = false;
            DataSource.FamilyStorageGarbageCollector();
            // Raises StaticPropertyChanged, which reloads the pane's lists.
            DataSource.FullApplicationStateReset();
        }

        private void DataSource_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DataSource.LoadedFamilyItems))
                _dispatcher.Invoke(LoadFamilies);
        }

        private void LoadFamilies()
        {
            FavoriteFamilies = DataSource.LoadedFamilyItems.Where(fi => fi.IsFavorite).ToList();
            FilterFamilies();
        }

        private void FilterFamilies()
        {
            Families = DataSource.LoadedFamilyItems
                .Where(fi => string.IsNullOrWhiteSpace(SearchText) ||
                             fi.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private void SaveFavorites()
        {
            // The library state is rebuilt, so it takes the favourites just set, then saved with
            // the user library.
            DataSource.FamilyTreeViewRelatedFieldsReset();
            DataSource.UpdateLocalLibraryItemsJson();
            DataSource.UpdateUserLocalLibraryItemsJson();
        }

        /// <summary>
        /// With elements selected in the project, they are swapped to the family's type; with
        /// none, Revit starts placing it. The handler runs in Revit's API context.
        /// </summary>
        private void PlaceOrSwapFamily(FamilyItem family)
        {
            UIDocument uidoc = AddinDataProperties.GetAddinDataProperties()?.uiapp?.ActiveUIDocument;
            if (family == null || uidoc == null)
                return;

            _externalEventHandler.selectedElementIDs = uidoc.Selection.GetElementIds().ToList();
            _externalEventHandler.Raise(family);
        }

        /// <summary>
        /// Copies a family file into the user library (with its preview) and lists it.
        /// </summary>
        private async void AddUserFamilyFromFile()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Revit Family (*.rfa)|*.rfa",
                Title = "Add a family to " + DataSource.UserLibraryName
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                UserLibraryItem userItem = await new UserLibraryItemProvider(DataSource.UserLibraryName)
                    .CreateUserLibraryItem(dialog.FileName);

                DataSource.LocalUserLibraryItems.Add(userItem);
                DataSource.UpdateUserLocalLibraryItemsJson();
                // Reloads the user library from its file into the loaded families.
                DataSource.UserLocalLibraryRelatedFieldReset();
                FilterFamilies();
            }
            catch (Exception ex)
            {
                Message.ShowError(ex.Message);
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Removes a user family from the user library and deletes its files. Library families are
        /// left alone.
        /// </summary>
        private void RemoveUserFamilyItem(FamilyItem family)
        {
            UserLibraryItem userItem = DataSource.LocalUserLibraryItems
                .FirstOrDefault(uli => uli.RfaFilePath == family?.RfaFilePath);

            if (userItem == null)
                return;

            DataSource.RemoveUserFamilyItemFiles(userItem);
            DataSource.LocalUserLibraryItems.Remove(userItem);
            DataSource.UpdateUserLocalLibraryItemsJson();
            DataSource.LoadedFamilyItems.Remove(family);
            FavoriteFamilies = FavoriteFamilies.Where(fi => fi.RfaFilePath != family.RfaFilePath).ToList();
            FilterFamilies();
        }
    }
}
