/*
 * View model for a WPF dialog that picks a coupling family and its placement values, then loads
 * that family into the Revit document and places an array of it along the given elements. At
 * construction it fills the coupling library. If the static Updated flag is already set, it reads
 * a local storage folder; otherwise it compares that folder with an online list and downloads
 * every family and thumbnail when they differ. Text boxes in centimetres or feet and inches are
 * parsed into feet values, and each change re-runs validation, which drives the error markers and
 * PlacementEnabled. Confirm closes the window, loads the selected family in a transaction and
 * passes spacing and offset to CouplingArrayHelper.
 */
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.ViewModels.Utility;
using Autodesk.Revit.DB;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telvino.Update.Activation;

namespace Telvino.Update.UI.ViewModels;

public class AutoCouplingViewModel : BindableBase
{
    /// <summary>
    /// Feet per centimetre, used because the spacing and offset values are kept in feet: 30 cm ×
    /// 0.0328084 ≈ 0.984 ft.
    /// </summary>
    private const double _cmToFeetFactor = 0.0328084;
    /// <summary>
    /// Elements the coupling array is placed along; only read when Confirm runs.
    /// </summary>
    private readonly List<Element> _systemElements;
    private readonly Document _document;
    private bool _isUpdating;
    private bool _isLibraryVisible;
    private bool _isLibraryPageVisible;
    private bool _isPlacementPageVisible;
    private double _couplingsSpacingMin;
    private double _couplingsSpacingMax;
    private double _couplingsOffset;
    private string _couplingsSpacingMinCm;
    private string _couplingsSpacingMaxCm;
    private string _couplingsSpacingMinFeet;
    private string _couplingsSpacingMinInch;
    private string _couplingsSpacingMaxFeet;
    private string _couplingsSpacingMaxInch;
    private string _couplingsOffsetCm;
    private string _couplingsOffsetFeet;
    private string _couplingsOffsetInch;
    /// <summary>
    /// Library contents for the view; GetGroupedCouplings puts every item under one key.
    /// </summary>
    private ObservableCollection<IGrouping<string, CouplingItem>> _groupedCouplings;
    private CouplingItem _selectedCoupling;
    private byte _selectedTabIndex;
    private Visibility _minimumSpacingInvalidVisibility;
    private Visibility _maximumSpacingInvalidVisibility;
    private Visibility _offsetInvalidVisibility;
    /// <summary>
    /// Set once in the constructor. Any unit system other than METRIC counts as imperial, so
    /// exactly one of these two is true.
    /// </summary>
    public bool IsMetricUnitSystem { get; private set; }
    public bool IsImperialUnitSystem { get; private set; }
    public bool IsUpdating
    {
        get => _isUpdating;
        set
        {
            SetProperty(ref _isUpdating, value);
            // The library is hidden while the catalogue loads and shown again when IsUpdating is
            // cleared.
            IsLibraryVisible = !value;
        }
    }
    public bool IsLibraryVisible
    {
        get => _isLibraryVisible;
        set => SetProperty(ref _isLibraryVisible, value);
    }
    public bool IsLibraryPageVisible
    {
        get => _isLibraryPageVisible;
        set => SetProperty(ref _isLibraryPageVisible, value);
    }
    public bool IsPlacementPageVisible
    {
        get => _isPlacementPageVisible;
        set => SetProperty(ref _isPlacementPageVisible, value);
    }
    /// <summary>
    /// Value in feet. Setting it always re-runs ValidateInputs, even when the value is unchanged.
    /// </summary>
    public double CouplingsSpacingMin
    {
        get => _couplingsSpacingMin;
        set
        {
            SetProperty(ref _couplingsSpacingMin, value);
            ValidateInputs();
        }
    }
    public double CouplingsSpacingMax
    {
        get => _couplingsSpacingMax;
        set
        {
            SetProperty(ref _couplingsSpacingMax, value);
            ValidateInputs();
        }
    }
    public double CouplingsOffset
    {
        get => _couplingsOffset;
        set
        {
            SetProperty(ref _couplingsOffset, value);
            ValidateInputs();
        }
    }
    /// <summary>
    /// Each spacing text setter calls SetSpacing, which re-reads all six spacing strings, so
    /// editing any one field refreshes both CouplingsSpacingMin and CouplingsSpacingMax.
    /// </summary>
    public string CouplingsSpacingMinCm
    {
        get => _couplingsSpacingMinCm;
        set
        {
            SetProperty(ref _couplingsSpacingMinCm, value);
            SetSpacing();
        }
    }

    public string CouplingsSpacingMaxCm
    {
        get => _couplingsSpacingMaxCm;
        set
        {
            SetProperty(ref _couplingsSpacingMaxCm, value);
            SetSpacing();
        }
    }

    public string CouplingsSpacingMinFeet
    {
        get => _couplingsSpacingMinFeet;
        set
        {
            SetProperty(ref _couplingsSpacingMinFeet, value);
            SetSpacing();
        }
    }

    public string CouplingsSpacingMinInch
    {
        get => _couplingsSpacingMinInch;
        set
        {
            SetProperty(ref _couplingsSpacingMinInch, value);
            SetSpacing();
        }
    }

    public string CouplingsSpacingMaxFeet
    {
        get => _couplingsSpacingMaxFeet;
        set
        {
            SetProperty(ref _couplingsSpacingMaxFeet, value);
            SetSpacing();
        }
    }

    public string CouplingsSpacingMaxInch
    {
        get => _couplingsSpacingMaxInch;
        set
        {
            SetProperty(ref _couplingsSpacingMaxInch, value);
            SetSpacing();
        }
    }

    /// <summary>
    /// The offset text setters re-read all three offset strings through SetOffset in the same way.
    /// </summary>
    public string CouplingsOffsetCm
    {
        get => _couplingsOffsetCm;
        set
        {
            SetProperty(ref _couplingsOffsetCm, value);
            SetOffset();
        }
    }

    public string CouplingsOffsetFeet
    {
        get => _couplingsOffsetFeet;
        set
        {
            SetProperty(ref _couplingsOffsetFeet, value);
            SetOffset();
        }
    }

    public string CouplingsOffsetInch
    {
        get => _couplingsOffsetInch;
        set
        {
            SetProperty(ref _couplingsOffsetInch, value);
            SetOffset();
        }
    }

    public ObservableCollection<IGrouping<string, CouplingItem>> GroupedCouplings
    {
        get => _groupedCouplings;
        set => SetProperty(ref _groupedCouplings, value);
    }

    public CouplingItem SelectedCoupling
    {
        get => _selectedCoupling;
        set => SetProperty(ref _selectedCoupling, value);
    }

    public byte SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    public Visibility MinimumSpacingInvalidVisibility
    {
        get => _minimumSpacingInvalidVisibility;
        set => SetProperty(ref _minimumSpacingInvalidVisibility, value);
    }

    public Visibility MaximumSpacingInvalidVisibility
    {
        get => _maximumSpacingInvalidVisibility;
        set => SetProperty(ref _maximumSpacingInvalidVisibility, value);
    }

    public Visibility OffsetInvalidVisibility
    {
        get => _offsetInvalidVisibility;
        set => SetProperty(ref _offsetInvalidVisibility, value);
    }

    /// <summary>
    /// A field initializer runs before the constructor body, so the path is ready when
    /// AssignCouplings reads it.
    /// </summary>
    private readonly string _couplingStoragePath = UIResources.CouplingStoragePath;

    private bool _placementEnabled = true;
    public bool PlacementEnabled
    {
        get => _placementEnabled;
        set => SetProperty(ref _placementEnabled, value);
    }

    private string _valueError = string.Empty;
    public string ValueError
    {
        get => _valueError;
        set => SetProperty(ref _valueError, value);
    }

    /// <summary>
    /// Shared by all instances. Once true, later dialogs list the local folder and skip the
    /// network.
    /// </summary>
    public static bool Updated;
    public AutoCouplingViewModel(List<Element> systemElements, Document document)
    {
        _systemElements = systemElements;
        _document = document;

        // The unit flags must be set before the string defaults below, because every text setter
        // branches on IsImperialUnitSystem.
        string currentUnitSystem = Authorization.CurrentUnitSystem;
        IsMetricUnitSystem = currentUnitSystem == DisplayUnit.METRIC.ToString();
        IsImperialUnitSystem = currentUnitSystem != DisplayUnit.METRIC.ToString();
        SelectedTabIndex = 0;

        IsLibraryPageVisible = true;
        IsPlacementPageVisible = false;

        // While these defaults are assigned one by one, the strings not yet set are null, and
        // TryParse turns them into 0. Validation can briefly flag errors until the last default is
        // in. Final values: metric gives 0.984 ft, 9.84 ft and 0.492 ft; imperial gives 1 ft, 10
        // ft and 0.5 ft.
        CouplingsSpacingMinCm = "30";
        CouplingsSpacingMaxCm = "300";
        CouplingsSpacingMaxFeet = "10";
        CouplingsSpacingMaxInch = "0";
        CouplingsSpacingMinFeet = "1";
        CouplingsSpacingMinInch = "0";
        CouplingsOffsetCm = "15";
        CouplingsOffsetFeet = "0";
        CouplingsOffsetInch = "6";

        // AssignCouplings is async void, so the constructor returns before the library has loaded;
        // the method handles its own errors.
        AssignCouplings();
    }

    /// <summary>
    /// Raises IsUpdating around the load. On failure it shows and logs the error without
    /// rethrowing, and GroupedCouplings keeps its previous value.
    /// </summary>
    private async void AssignCouplings()
    {
        IsUpdating = true;

        try
        {
            var groupedCouplings = await GetGroupedCouplings();
            GroupedCouplings = new ObservableCollection<IGrouping<string, CouplingItem>>(groupedCouplings);
        }
        catch (Exception ex)
        {
            Message.ShowError(ex.Message);
            Logger.LogException(ex);
        }

        // Runs after both success and failure, so the library always becomes visible again.
        IsUpdating = false;
    }

    private async Task<IEnumerable<IGrouping<string, CouplingItem>>> GetGroupedCouplings()
    {
        var telvinoCouplings = await GetTelvinoCouplings();

        // A single group key gives the view one section; an empty list gives no groups.
        return telvinoCouplings.GroupBy(x => "Telvino");
    }

    private async Task<List<CouplingItem>> GetTelvinoCouplings()
    {
        List<CouplingItem> telvinoCouplings;

        if (Updated)
        {
            telvinoCouplings = GetLocalCouplings();
        }

        else
        {
            telvinoCouplings = await GetSyncedCouplings();
        }

        return telvinoCouplings;
    }

    /// <summary>
    /// Lists every .rfa in the storage folder, pairing each with a .png that has the same base
    /// name, or a null image if there is none. LastModified is the file's UTC write time. A missing
    /// folder gives an empty list. Sorting by name lines the list up with the sorted online list
    /// for the comparison in GetSyncedCouplings.
    /// </summary>
    private List<CouplingItem> GetLocalCouplings()
    {
        var localCouplings = new List<CouplingItem>();

        if (Directory.Exists(_couplingStoragePath))
        {
            var localFiles = Directory.GetFiles(_couplingStoragePath, "*.rfa");
            var localThumbnails = Directory.GetFiles(_couplingStoragePath, "*.png");

            foreach (var file in localFiles)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var lastModified = File.GetLastWriteTimeUtc(file);
                var image = localThumbnails.FirstOrDefault(png => Path.GetFileNameWithoutExtension(png) == name);
                var coupling = new CouplingItem(name, file, image, lastModified);

                localCouplings.Add(coupling);
            }
        }

        return localCouplings.OrderBy(coupling => coupling.Name).ToList();
    }

    private async Task<List<CouplingItem>> GetSyncedCouplings()
    {
        var localCouplings = GetLocalCouplings();
        var (gotFilesList, onlineCouplings) = await GetOnlineCouplings();

        // If the list could not be fetched, the cached couplings are shown and Updated stays
        // false, so the next dialog tries to sync again.
        if (gotFilesList is false)
        {
            Message.ShowError("Unable to update the list of available couplings.\nPlease check your internet connection.");
            return localCouplings;
        }

        // Both lists are sorted by Name, so Zip compares item by item. Local [A, B] against online
        // [A, C] differs at B/C and counts as out of sync, and so does a local file older than its
        // online entry.
        var areBothListOutOfSync = localCouplings.Count != onlineCouplings.Length ||
                                   localCouplings.Zip(onlineCouplings, (local, online) => local.Name != online.Name || local.LastModified < online.LastModified)
                                       .Any(isOutdated => isOutdated);

        if (areBothListOutOfSync is false)
        {
            Updated = true;
            return localCouplings;
        }

        // A mismatch replaces the whole cache: all files are deleted, then every online coupling
        // is downloaded. Updated becomes true only if both steps succeed.
        var deletedOldFiles = CleanCouplingsStorage();
        var savedNewFiles = await DownloadCouplings(onlineCouplings);

        Updated = deletedOldFiles && savedNewFiles;

        // DownloadCouplingFiles sets FamilyPath only after a successful family download, so this
        // filter drops couplings whose family file could not be saved.
        return onlineCouplings.Where(coupling => string.IsNullOrWhiteSpace(coupling.FamilyPath) is false).ToList();
    }

    /// <summary>
    /// Deletes every file in the folder, not only .rfa and .png. A failed delete does not stop the
    /// rest; it only makes the result false. A missing folder counts as success.
    /// </summary>
    private bool CleanCouplingsStorage()
    {
        var deletedOldFiles = true;

        if (Directory.Exists(_couplingStoragePath))
        {
            var oldFiles = Directory.GetFiles(_couplingStoragePath);

            foreach (var oldFile in oldFiles)
            {
                try
                {
                    File.Delete(oldFile);
                }

                catch
                {
                    if (deletedOldFiles)
                    {
                        deletedOldFiles = false;
                    }
                }
            }
        }

        return deletedOldFiles;
    }

    /// <summary>
    /// Returns whether the list was fetched, along with the couplings sorted by name. A success
    /// status with a null deserialized body gives true and an empty array. Duplicates are removed
    /// with CouplingItemEqualityComparer. Only HttpRequestException is caught here, so other
    /// errors, such as malformed JSON, propagate to the catch in AssignCouplings.
    /// </summary>
    private async Task<(bool GotFilesList, CouplingItem[] OnlineCouplings)> GetOnlineCouplings()
    {
        bool gotFilesList = true;
        var couplings = Array.Empty<CouplingItem>();
        // The function key is sent as the code query parameter.
        var couplingsUri = new Uri($"{UIResources.AzureAPIBaseURL}/GetCouplings?code={UIResources.GetCouplingsFunctionKey}");

        using (var client = new HttpClient())
        {
            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(couplingsUri);
            }
            catch (HttpRequestException)
            {
                // Without a connection the catalogue is not fetched, and the cached couplings are
                // listed.
                return (false, couplings);
            }

            if (response.IsSuccessStatusCode)
            {
                var jsonResponse = await response.Content.ReadAsStringAsync();
                var onlineCouplings = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CouplingItem>>(jsonResponse);

                couplings = onlineCouplings?.Distinct(new CouplingItemEqualityComparer()).ToArray() ?? couplings;
            }

            else
            {
                // A non-success status keeps the empty array and reports that the list was not
                // fetched.
                gotFilesList = false;
            }
        }

        // Sorted by name so GetSyncedCouplings can compare it position by position with the sorted
        // local list.
        var orderdedOnlineCouplings = couplings.OrderBy(coupling => coupling.Name).ToArray();

        return (gotFilesList, orderdedOnlineCouplings);
    }

    /// <summary>
    /// Starts one download task per coupling and awaits them together. The result is true only if
    /// every family file was saved. An empty array returns true without creating the folder.
    /// </summary>
    private async Task<bool> DownloadCouplings(CouplingItem[] couplings)
    {
        var savedNewFiles = true;

        if (couplings.Any())
        {
            if (Directory.Exists(_couplingStoragePath) is false)
            {
                Directory.CreateDirectory(_couplingStoragePath);
            }

            var downloadTasks = new Task<bool>[couplings.Length];

            for (int i = 0; i < couplings.Length; i++)
            {
                downloadTasks[i] = DownloadCouplingFiles(couplings[i]);
            }

            await Task.WhenAll(downloadTasks);
            // Result does not block here, because WhenAll has already completed every task.
            savedNewFiles = downloadTasks.All(task => task.Result);
        }

        return savedNewFiles;
    }

    /// <summary>
    /// Downloads the family and the thumbnail concurrently and writes the local paths back onto the
    /// coupling passed in, which GetSyncedCouplings then returns. Only a failed family download
    /// makes the result false; a failed thumbnail leaves ThumbnailPath unchanged.
    /// </summary>
    private async Task<bool> DownloadCouplingFiles(CouplingItem coupling)
    {
        var savedNewFile = true;
        var familyDownloadTask = DownloadFileAsync(coupling.FamilyUri, _couplingStoragePath);
        var thumbnailDownloadTask = DownloadFileAsync(coupling.ThumbnailUri, _couplingStoragePath);

        await Task.WhenAll(familyDownloadTask, thumbnailDownloadTask);

        if (familyDownloadTask.Result.Success)
        {
            coupling.FamilyPath = familyDownloadTask.Result.FilePath;
        }

        else
        {
            savedNewFile = false;
        }

        if (thumbnailDownloadTask.Result.Success)
        {
            coupling.ThumbnailPath = thumbnailDownloadTask.Result.FilePath;
        }

        return savedNewFile;
    }

    /// <summary>
    /// Saves to storagePath under the last segment of the unescaped URI, so ".../My%20Coupling.rfa"
    /// becomes "My Coupling.rfa". FileMode.Create overwrites an existing file. Any exception makes
    /// Success false. If the copy throws after the path is set, that path is still returned
    /// alongside the false result.
    /// </summary>
    private async Task<(bool Success, string FilePath)> DownloadFileAsync(string fileUri, string storagePath)
    {
        bool success = true;
        string filePath = null;

        try
        {
            using HttpClient client = new HttpClient();
            var response = await client.GetAsync(fileUri);

            // A non-success response, like an exception, reports failure with a null path.
            if (response.IsSuccessStatusCode && response.Content != null)
            {
                filePath = Path.Combine(storagePath, Path.GetFileName(Uri.UnescapeDataString(fileUri)));

                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(fileStream);
                }
            }
            else
            {
                success = false;
            }
        }

        catch
        {
            success = false;
        }

        return (success, filePath);
    }

    /// <summary>
    /// Toggles selection. Clicking the selected item clears it; clicking another item deselects the
    /// previous one first, so at most one item has IsSelected set.
    /// </summary>
    private void ExecuteSelectCouplingCommand(CouplingItem couplingItem)
    {
        if (couplingItem.IsSelected)
        {
            couplingItem.IsSelected = false;
            SelectedCoupling = null;
        }

        else
        {
            if (SelectedCoupling is not null)
            {
                SelectedCoupling.IsSelected = false;
            }

            couplingItem.IsSelected = true;
            SelectedCoupling = couplingItem;
        }
    }

    /// <summary>
    /// The two page flags are always set as opposites, so one page shows at a time.
    /// </summary>
    private void ExecuteNextPageCommand()
    {
        IsLibraryPageVisible = false;
        IsPlacementPageVisible = true;
    }

    private void ExecutePreviousPageCommand()
    {
        IsLibraryPageVisible = true;
        IsPlacementPageVisible = false;
    }

    /// <summary>
    /// All six strings are parsed, but only those for the active unit system are used. Empty or
    /// unparsable text becomes 0, which validation then marks as invalid. Imperial 1 ft 6 in gives
    /// 1 + 6 / 12 = 1.5 ft; metric 300 cm gives about 9.84 ft.
    /// </summary>
    private void SetSpacing()
    {
        double.TryParse(CouplingsSpacingMinFeet, out var minFeet);
        double.TryParse(CouplingsSpacingMinInch, out var minInch);
        double.TryParse(CouplingsSpacingMaxFeet, out var maxFeet);
        double.TryParse(CouplingsSpacingMaxInch, out var maxInch);
        double.TryParse(CouplingsSpacingMinCm, out var minCm);
        double.TryParse(CouplingsSpacingMaxCm, out var maxCm);

        if (IsImperialUnitSystem)
        {
            // Each assignment triggers ValidateInputs, so validation runs once with the new
            // minimum and the old maximum, then again with both.
            CouplingsSpacingMin = minFeet + minInch / 12;
            CouplingsSpacingMax = maxFeet + maxInch / 12;
        }
        else
        {
            CouplingsSpacingMin = minCm * _cmToFeetFactor;
            CouplingsSpacingMax = maxCm * _cmToFeetFactor;
        }
    }

    /// <summary>
    /// Works like SetSpacing for the single offset value: imperial 0 ft 6 in gives 0.5 ft, metric
    /// 15 cm gives about 0.492 ft.
    /// </summary>
    private void SetOffset()
    {
        double.TryParse(CouplingsOffsetFeet, out var offsetFeet);
        double.TryParse(CouplingsOffsetInch, out var offsetInch);
        double.TryParse(CouplingsOffsetCm, out var offsetCm);

        if (IsImperialUnitSystem)
        {
            CouplingsOffset = offsetFeet + offsetInch / 12;
        }
        else
        {
            CouplingsOffset = offsetCm * _cmToFeetFactor;
        }
    }

    /// <summary>
    /// Each value must be positive, and the maximum must exceed both the minimum and the offset.
    /// With a minimum of 1, a maximum of 10 and an offset of 0.5, placement is enabled. With a
    /// maximum of 0.4, ValueError is set and placement is disabled. ValueError does not depend on
    /// the positivity checks.
    /// </summary>
    private void ValidateInputs()
    {
        var isMinimumSpacingValid = CouplingsSpacingMin > 0;
        var isMaximumSpacingValid = CouplingsSpacingMax > 0;
        var isOffsetValid = CouplingsOffset > 0;

        MinimumSpacingInvalidVisibility = isMinimumSpacingValid ? Visibility.Collapsed : Visibility.Visible;
        MaximumSpacingInvalidVisibility = isMaximumSpacingValid ? Visibility.Collapsed : Visibility.Visible;
        OffsetInvalidVisibility = isOffsetValid ? Visibility.Collapsed : Visibility.Visible;

        var inputsAreValid = isMinimumSpacingValid && isMaximumSpacingValid && isOffsetValid;
        var isMaximumSpacingGreater = CouplingsSpacingMax > CouplingsSpacingMin && CouplingsSpacingMax > CouplingsOffset;

        ValueError = isMaximumSpacingGreater ? string.Empty : "Maximum segment length must be higher than other values";
        PlacementEnabled = inputsAreValid && isMaximumSpacingGreater;
    }

    /// <summary>
    /// Each getter read creates a new DelegateCommand.
    /// </summary>
    public ICommand SelectCouplingCommand => new DelegateCommand<CouplingItem>(ExecuteSelectCouplingCommand);

    public ICommand NextPageCommand => new DelegateCommand(ExecuteNextPageCommand);

    public ICommand PreviousPageCommand => new DelegateCommand(ExecutePreviousPageCommand);

    public ICommand ConfirmCommand => new DelegateCommand<IClosable>(ExecuteConfirmCommand);

    public BitmapSource PanelImage => ResourcesManager.Icons.PanelImage;

    /// <summary>
    /// Closes the window before loading and placing; a null window is allowed. If no family is
    /// found, nothing is placed. Errors are shown and logged.
    /// </summary>
    private void ExecuteConfirmCommand(IClosable window)
    {
        try
        {
            window?.Close();

            var family = LoadSelectedCoupling(_document);

            if (family is not null)
            {
                CouplingArrayHelper.PlaceCouplingArray(family, _systemElements, CouplingsSpacingMin, CouplingsSpacingMax, CouplingsOffset);
            }
        }

        catch (Exception ex)
        {
            Message.ShowError(ex.Message);
            Logger.LogException(ex);
        }
    }

    /// <summary>
    /// Returns null in a family document without loading anything. Otherwise, inside one
    /// transaction, it loads the file at SelectedCoupling.FamilyPath, so SelectedCoupling must be
    /// set. After a successful load it activates the first family symbol, which Revit requires
    /// before instances of that type can be placed.
    /// </summary>
    private Family? LoadSelectedCoupling(Document doc)
    {
        Family? family = null;

        if (doc.IsFamilyDocument)
        {
            return family;
        }

        using Transaction transaction = new(doc, "Load Coupling");
        transaction.Start();

        if (doc.LoadFamilyWithUIUnfreeze(SelectedCoupling.FamilyPath, new Plugin.Events.OverwriteFamilyLoadOptions(), out family))
        {
            if (family is not null)
            {
                (doc.GetElement(family.GetFamilySymbolIds().FirstOrDefault()) as FamilySymbol)?.Activate();
            }
        }

        else
        {
            // When loading returns false, it falls back to the first Family in the document whose
            // name equals the coupling's Name, or null if there is none.
            family = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .FirstOrDefault(f => f.Name == SelectedCoupling.Name) as Family;

        }

        transaction.Commit();
        return family;
    }
}
