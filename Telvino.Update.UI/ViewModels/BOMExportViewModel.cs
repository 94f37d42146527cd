/*
 * Builds a bill of materials from Revit elements the user selected, or picks when the window
 * opens, and shows it as a table that can be saved as a zip archive or sent in a quote request.
 * The constructor turns the selection into SelectedItems, one row per element name with an Enabled
 * flag. ExecuteGenerateTableCommand builds the column list with GetParameterNames and the values
 * with GetElementParameters. It merges elements with matching values into SelectedFamilyItems and
 * fills SelectedFamilies with runtime-built row objects. The export and quote commands share one
 * cached Base64 archive built from those two collections, and generating the table again clears
 * that cache. The visibility properties switch the view between the selection list, the table and
 * a loading indicator.
 */
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.ViewModels.Utility;
using Telvino.Update.UI.Views;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI.Selection;
using System.Drawing.Printing;
using System.Windows.Media.Imaging;
using Fractions;
using System.Linq.Expressions;
using Telvino.Update.UI.Models.RevitModels;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Telvino.Update.UI.Events;
using System.Windows.Forms;
using Autodesk.Revit.Exceptions;

namespace Telvino.Update.UI.ViewModels
{
    /// <summary>
    /// View model for the BOM export window; BindableBase.SetProperty raises the change
    /// notifications the bound view relies on.
    /// </summary>
    public class BOMExportViewModel : BindableBase
    {
        #region Fields

        private DelegateCommand<BOMExportItem> _switchItemStateCommand;
        private DelegateCommand _generateTableCommand;
        private DelegateCommand _backToSelectionCommand;
        private DelegateCommand _exportExcelCommand;
        private DelegateCommand _getQuoteCommand;

        private UIApplication _uiapp;

        /// <summary>
        /// Zip archive as Base64 text, built by whichever of export or quote runs first after a
        /// table is generated; it is reset to null at the start of table generation so a new table
        /// gets a new archive.
        /// </summary>
        private string _archiveBase64;

        /// <summary>
        /// One entry per group of elements sharing the same element Name; only groups with Enabled
        /// set are used when the table is generated.
        /// </summary>
        public ObservableCollection<BOMExportItem> SelectedItems { get; set; }
        /// <summary>
        /// Per-row data from the last table generation, passed with SelectedFamilies to
        /// BOMProvider; it stays null until a table has been generated.
        /// </summary>
        public List<BOMExportFamilyItem> SelectedFamilyItems { get; set; }

        /// <summary>
        /// The quote action is offered only when Resource reports a production environment.
        /// </summary>
        public bool QuoteEnabled => Resource.IsProductionEnvironment();
        public BitmapSource PanelImage => ResourcesManager.Icons.PanelImage;
        public BitmapSource RemoveImage => ResourcesManager.Icons.DeleteImage;
        public BitmapSource AddImage => ResourcesManager.Icons.AddImage;
        public BitmapSource WarningImage => ResourcesManager.Icons.UnsuccessfulImage;

        private bool _selectedFamiliesCollectionIsNotEmpty;

        public bool SelectedFamiliesCollectionIsNotEmpty
    {
            get => _selectedFamiliesCollectionIsNotEmpty;
            set => SetProperty(ref _selectedFamiliesCollectionIsNotEmpty, value);
        }
        /// <summary>
        /// Holds objects of a type created at runtime, one per table row, so the collection is
        /// typed as object.
        /// </summary>
        public ObservableCollection<object> _selectedFamilies = new ObservableCollection<object>();
        public ObservableCollection<object> SelectedFamilies
        {
            get => _selectedFamilies;
            set => SetProperty(ref _selectedFamilies, value);
        }

        /// <summary>
        /// Each command is created on the first read and the same instance is returned afterwards,
        /// so the view keeps binding to one object.
        /// </summary>
        public ICommand GenerateTableCommand
        {
            get
            {
                if (_generateTableCommand is null)
                    _generateTableCommand = new DelegateCommand(ExecuteGenerateTableCommand);
                return _generateTableCommand;
            }
        }

        public ICommand BackToSelectionCommand
        {
            get
            {
                if (_backToSelectionCommand is null)
                    _backToSelectionCommand = new DelegateCommand(ExecuteBackToSelectionCommand);
                return _backToSelectionCommand;
            }
        }

        public ICommand SwitchItemStateCommand
        {
            get
            {
                if (_switchItemStateCommand is null)
                    _switchItemStateCommand = new DelegateCommand<BOMExportItem>(ExecuteSwitchItemStateCommand);
                return _switchItemStateCommand;
            }
        }

        public ICommand ExportExcelCommand
        {
            get
            {
                if (_exportExcelCommand is null)
                    _exportExcelCommand = new DelegateCommand(ExecuteExportExcelCommand);
                return _exportExcelCommand;
            }
        }

        public ICommand GetQuoteCommand
        {
            get
            {
                if (_getQuoteCommand is null)
                    _getQuoteCommand = new DelegateCommand(ExecuteGetQuoteCommand);
                return _getQuoteCommand;
            }
        }


        private Visibility _selectionVisibility;
        /// <summary>
        /// Reads as Hidden whenever SelectedItems is empty, whatever value was last stored, so
        /// setting Visible has no effect without items.
        /// </summary>
        public Visibility SelectionVisibility
        {
            get
            {
                if (SelectedItems.Count <= 0)
                    return Visibility.Hidden;
                return _selectionVisibility;
            }
            set => SetProperty(ref _selectionVisibility, value);
        }
        /// <summary>
        /// Computed from the item count on each read, the inverse of the empty check in
        /// SelectionVisibility.
        /// </summary>
        public Visibility NoItemsWarningVisibility
        {
            get
            {
                if (SelectedItems.Count <= 0)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }
        private Visibility _tableVisibility;
        public Visibility TableVisibility
        {
            get => _tableVisibility;
            set => SetProperty(ref _tableVisibility, value);
        }

        private Visibility _loaderVisibility;
        /// <summary>
        /// LoaderVisibility and ContentVisibility are switched as a pair by ToggleLoaderVisibility.
        /// </summary>
        public Visibility LoaderVisibility
        {
            get => _loaderVisibility;
            set => SetProperty(ref _loaderVisibility, value);
        }

        private Visibility _contentVisibility;
        public Visibility ContentVisibility
        {
            get => _contentVisibility;
            set => SetProperty(ref _contentVisibility, value);
        }
        /// <summary>
        /// Default window size; GetSelectedItems shrinks it to 380 by 180 when no usable element
        /// was selected, leaving room for the warning only.
        /// </summary>
        private int _windowHeight = 700;
        public int WindowHeight
        {
            get => _windowHeight;
            set => SetProperty(ref _windowHeight, value);
        }
        private int _windowWidth = 1400;
        public int WindowWidth
        {
            get => _windowWidth;
            set => SetProperty(ref _windowWidth, value);
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Starts on the selection list with the table and loader hidden. Reading the selection
        /// here may start an interactive pick in Revit while the view model is being constructed.
        /// </summary>
        public BOMExportViewModel()
        {
            ContentVisibility = Visibility.Visible;
            SelectionVisibility = Visibility.Visible;
            TableVisibility = Visibility.Hidden;
            LoaderVisibility = Visibility.Hidden;

            _uiapp = AddinDataProperties.GetAddinDataProperties().uiapp;
            SelectedItems = new ObservableCollection<BOMExportItem>(GetSelectedItems());
        }

        /// <summary>
        /// Uses the elements already selected in Revit, or asks the user to pick when nothing is
        /// selected. Every element is checked again with filter.AllowElement because pre-selected
        /// ids never passed the pick filter. Elements are grouped by element Name, and the family
        /// name comes from the first element's "Family" parameter. For example, three allowed
        /// elements named "Type A" and two named "Type B" give two enabled items with counts 3 and
        /// 2.
        /// </summary>
        private List<BOMExportItem> GetSelectedItems()
        {
            UIDocument uidoc = _uiapp.ActiveUIDocument;
            Selection selection = uidoc.Selection;
            Document doc = uidoc.Document;

            BOMExportFilter filter = new BOMExportFilter();
            List<ElementId> elementIds = uidoc.Selection.GetElementIds().ToList();

            // Cancelling this pick makes Revit throw OperationCanceledException, which leaves this
            // method and the constructor.
            if (elementIds.Count == 0)
                elementIds = selection.PickObjects(ObjectType.Element, filter, "Select families for BOM Export").Select(r => r.ElementId).ToList();

            List<BOMExportItem> bomExportItems = elementIds.Select(id => doc.GetElement(id))
                .Where(item => item != null && filter.AllowElement(item))
                .GroupBy(item => item.Name) // Group by the "Type Name" parameter or other as need be.
                .ToDictionary(group => group.Key, group => group.Where(el => el != null).ToList())
                .Where(pair => pair.Value.Count > 0)
                .Select(group =>
                {
                    // Every element in a group shares the same Name, so the first element stands
                    // in for the whole group's family.
                    string familyName = group.Value.FirstOrDefault()?.LookupParameter("Family").AsValueString();
                    return new BOMExportItem(familyName, group.Key, group.Value.Count, group.Value.ToList(), true);
                })
                .Where(item => item != null)
                .ToList();

            if(bomExportItems.Count <= 0)
            {
                WindowHeight = 180;
                WindowWidth = 380;
            }
            return bomExportItems;
        }

        #endregion

        #region Command methods

        /// <summary>
        /// Replaces the item with a new instance at the same index instead of changing Enabled in
        /// place. The ObservableCollection then raises remove and insert notifications, so the
        /// bound row redraws while keeping its position.
        /// </summary>
        private void ExecuteSwitchItemStateCommand(BOMExportItem item)
        {
            bool newState = !item.Enabled;

            // Gets index, so the item state can be changed.
            int itemIndex = SelectedItems.IndexOf(item);
            SelectedItems.RemoveAt(itemIndex);

            BOMExportItem newItem = new BOMExportItem(item.FamilyName, item.TypeName, item.Count, item.Elements, newState);
            SelectedItems.Insert(itemIndex, newItem);
        }
        /// <summary>
        /// The column names come first because every row must have a value for each column. Each
        /// element of each enabled group becomes a one-count item carrying its own parameter
        /// values. When IsMatching finds an existing item, the count and element list of that item
        /// grow instead. For example, four elements with identical values give one row with count
        /// 4. The search over familyItems runs once per element.
        /// </summary>
        private void ExecuteGenerateTableCommand()
        {
            _archiveBase64 = null;
            var projectUnits = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document.DisplayUnitSystem;
            List<string> parameterNames = GetParameterNames();
            List<BOMExportFamilyItem> familyItems = new List<BOMExportFamilyItem>();

            SelectedItems.Where(i => i.Enabled).ToList()
                .ForEach(it =>
                {
                    it.Elements.ForEach(elem =>
                    {
                        Dictionary<string, string> elemParameters = GetElementParameters(parameterNames, elem, projectUnits);
                        bool isHanger = false;
                        // An element counts as a hanger when its family type has a "Hanger Type"
                        // parameter.
                        if ((elem as FamilyInstance)?.Symbol.LookupParameter("Hanger Type") != null)
                        {
                            isHanger = true;
                        }
                        BOMExportFamilyItem newItem = new BOMExportFamilyItem(it.FullName, 1, isHanger, new List<Element> { elem }, elemParameters);

                        BOMExportFamilyItem matchingItem = familyItems.FirstOrDefault(item => item.IsMatching(newItem));
                        if (matchingItem == null)
                            familyItems.Add(newItem);
                        else
                        {
                            matchingItem.Count++;
                            matchingItem.Elements.Add(elem);
                        }
                    });
                });

            SelectedFamilyItems = familyItems;

            // Defines a runtime type named "BOMExportFamily" whose properties become the table
            // columns.
            BOMExportFamilyClassBuilder classBuilder = new BOMExportFamilyClassBuilder("BOMExportFamily");
            // With parameter names Height and Length the columns are Name, Count, Height, Length,
            // all typed as string.
            var attributes = new string[] { "Name", "Count" }.Concat(parameterNames).ToArray();
            var types = Enumerable.Repeat(typeof(string), attributes.Length).ToArray();
            SelectedFamilies.Clear();
            for (int i = 0; i < familyItems.Count(); i++)
            {
                BOMExportFamilyItem item = familyItems[i];
                var obj = classBuilder.CreateObject(attributes, types);
                foreach (System.Reflection.PropertyInfo pi in obj.GetType().GetProperties())
                {
                    try
                    {
                        // A property whose value cannot be set is logged and left at its default,
                        // for example when the parameter has no entry in item.Parameters. The row
                        // is still added.
                        switch (pi.Name)
                        {
                            case "Name":
                                pi.SetValue(obj, item.Name);
                                break;
                            case "Count":
                                pi.SetValue(obj, item.Count.ToString());
                                break;
                            default:
                                pi.SetValue(obj, item.Parameters[pi.Name]);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                }
                SelectedFamilies.Add(obj);
            }

            // The table view is shown even when no rows were produced;
            // SelectedFamiliesCollectionIsNotEmpty tells the view whether any exist.
            SelectionVisibility = Visibility.Hidden;
            TableVisibility = Visibility.Visible;


            if (SelectedFamilies != null && SelectedFamilies.Count > 0)
            {
                SelectedFamiliesCollectionIsNotEmpty = true;
            }
            else
            {
                SelectedFamiliesCollectionIsNotEmpty = false;
            }
        }

        /// <summary>
        /// Builds the value dictionary for one element, keyed by the names from GetParameterNames.
        /// Each name is looked up on the instance first and then on its family type. A name found
        /// on neither gets an empty string.
        /// </summary>
        private Dictionary<string, string> GetElementParameters(List<string> parameterNames, Element elem, DisplayUnit projectUnits)
        {

            FamilyInstance elemInstance = elem as FamilyInstance;
            var rod3Parameter = elemInstance?.Symbol.LookupParameter("Rod 3");
            if (rod3Parameter is not null)
            {
                rod3Parameter.AsInteger();
            }
            // "Rows number" defaults to 1 when the type lacks it. Channel parameters for rows
            // above that count, up to row 4, are blanked. For example, rows = 2 blanks the Row 3
            // and Row 4 channel length, channel type and clamp array length. Rows of 4 or more
            // blank nothing.
            var rows = 1;
            var rowsParameter = elemInstance?.Symbol.LookupParameter("Rows number");
            if (rowsParameter is not null)
            {
                rows = rowsParameter.AsInteger();
            }
            List<string> channelParamsToSkip = new List<string>();
            for (int i = rows + 1; i <= 4; i++)
            {
                channelParamsToSkip.Add($"Channel Length Row {i}");
                channelParamsToSkip.Add($"Channel Type Row {i}");
                channelParamsToSkip.Add($"Clamp Row {i} Array Length");
            }
            Dictionary<string, string> elemParams = new Dictionary<string, string>();
            parameterNames.ForEach(paramName =>
            {
                var elemParameter = elem.LookupParameter(paramName);
                if (elemParameter is null && elemInstance is not null)
                {
                    elemParameter = elemInstance.Symbol.LookupParameter(paramName);
                }

                // The skip check applies even when the parameter exists, so unused rows always
                // read as empty.
                if (elemParameter is null || channelParamsToSkip.Contains(paramName))
                {
                    elemParams.Add(paramName, "");
                }
                else if (paramName.Contains("Channel Type Row"))
                {
                    // Keeps only the text after the last colon of the display string and removes
                    // its spaces, so "Strut : 1 5/8 x 1 5/8" becomes "15/8x15/8".
                    string value = elemParameter.AsValueString().Split(':').Last().Replace(" ", "");
                    elemParams.Add(paramName, value);
                }
                else
                {
                    try
                    {
                        // AsString serves text parameters, and the display string is used for
                        // numeric ones such as lengths in project units. If reading fails, this
                        // name gets no entry in the dictionary.
                        string value = (elemParameter.AsString() ?? elemParameter.AsValueString());
                        elemParams.Add(paramName, value);
                    }
                    catch
                    {

                    }
                }
            });
            return elemParams;
        }

        private string DoubleFeetValueToImperial(double value)
        {
            double integerPartF = Math.Floor(value);

            double decimalPartAsInchesSixth = (value - integerPartF) * 120;
            decimalPartAsInchesSixth = Math.Round(decimalPartAsInchesSixth)/10;
            Fraction fraction = Fraction.FromDoubleRounded(decimalPartAsInchesSixth);

            var formatedFraction = fraction.ToString("m");
            return $"{integerPartF}' - {formatedFraction}\"";
        }

        /// <summary>
        /// Gets possible parameter names for the elements we want to export. 
        /// Parameters that our scedule display currently needs are added by default.
        /// These are (length, width, heigh and size unless characters like ctrl are in the name)
        /// </summary>
        private List<string> GetParameterNames()
        {
            // The first element of each enabled group serves as the sample. Its instance
            // parameters and its type parameters are both searched.
            List<string> parameterNames = new List<string>();
            SelectedItems.Where(i => i.Enabled).ToList()
                .ForEach(it =>
                {
                    Element sampleElem = it.Elements.FirstOrDefault();

                    var sampleElemParams = sampleElem.GetOrderedParameters().ToList();
                    FamilyInstance elemInstance = sampleElem as FamilyInstance;

                    if (elemInstance is not null)
                    {
                        sampleElemParams.AddRange(elemInstance.Symbol.GetOrderedParameters());
                    }

                    // Names are matched case-insensitively against the four words, while the
                    // exclusions are case-sensitive. A name containing two of the words, such as
                    // "Size Length", is added twice and later reduced by Distinct.
                    new List<string>() { "size", "length", "width", "height" }.ForEach(
                        searchedValue => parameterNames.AddRange(
                        sampleElemParams.Select(p => p.Definition.Name).Where(
                            name => name.ToLower().Contains(searchedValue) &&
                            !name.ToLower().Contains("ctrl") &&
                            !name.Contains("Channel Height") &&
                            !name.Contains("Channel Length") &&
                            !name.Contains("Cable Tray Width") &&
                            !name.Contains("Top Length Z")).ToList()));

                    // Adds channel length and type columns for rows 1 up to the sample's "Rows
                    // number". A group with more rows widens the column set for all groups.
                    var rowsParameters = sampleElemParams.FirstOrDefault(p => p.Definition.Name == "Rows number");
                    if (rowsParameters != null)
                    {
                        for (int i = 1; i <= rowsParameters.AsInteger(); i++)
                        {
                            parameterNames.Add($"Channel Length Row {i}");
                            parameterNames.Add($"Channel Type Row {i}");
                        }
                    }
                });
            // Sorting before Distinct gives alphabetical column order, since Distinct keeps the
            // first occurrence of each name in place.
            parameterNames.Sort();
            return parameterNames.Distinct().ToList();
        }
        /// <summary>
        /// Returns to the selection list. The table, SelectedFamilyItems and the cached archive
        /// stay in place until the next generation.
        /// </summary>
        private void ExecuteBackToSelectionCommand()
        {
            SelectionVisibility = Visibility.Visible;
            TableVisibility = Visibility.Hidden;
        }
        /// <summary>
        /// Collapsed rather than Hidden, so the hidden part takes no layout space while the other
        /// is shown.
        /// </summary>
        private void ToggleLoaderVisibility(bool makeVisible)
        {
            if (makeVisible)
            {
                ContentVisibility = Visibility.Collapsed;
                LoaderVisibility = Visibility.Visible;
            }
            else
            {
                ContentVisibility = Visibility.Visible;
                LoaderVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the archive only when no cached one exists; a null result from BOMProvider is
        /// treated as failure. After SaveQuote returns, the loader is hidden whether or not the
        /// user saved a file.
        /// </summary>
        private void ExecuteExportExcelCommand()
        {
            ToggleLoaderVisibility(true);
            if (_archiveBase64 == null)
            {
                BOMProvider BOMProvider = new BOMProvider(_uiapp.ActiveUIDocument.Document.Title, SelectedFamilies.ToList(), SelectedFamilyItems);
                _archiveBase64 = BOMProvider.CreateBOMArchiveFile();
            }
            if (_archiveBase64 != null)
            {
                SaveQuote();
                ToggleLoaderVisibility(false);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("BOM export failed, please try again later.");
                ToggleLoaderVisibility(false);
            }
        }
        /// <summary>
        /// On success the loader stays visible here. It is hidden later by GetAQuoteView_Closed, by
        /// the submit handler or by the catch block in OpenGetQuoteDialog.
        /// </summary>
        private void ExecuteGetQuoteCommand()
        {
            ToggleLoaderVisibility(true);
            // Check if the archive file has already been made
            if (_archiveBase64 == null)
            {
                // Archive file is created in BOMProvider
                BOMProvider BOMProvider = new BOMProvider(_uiapp.ActiveUIDocument.Document.Title, SelectedFamilies.ToList(), SelectedFamilyItems);
                _archiveBase64 = BOMProvider.CreateBOMArchiveFile();
            }

            if (_archiveBase64 != null)
                OpenGetQuoteDialog(_archiveBase64);
            else
            {
                System.Windows.Forms.MessageBox.Show("Something went wrong");
                ToggleLoaderVisibility(false);
            }
        }
        /// <summary>
        /// The quote view model receives the bill of materials for the whole document, the archive,
        /// and the project name, number and title. ShowDialog blocks until the quote window closes.
        /// </summary>
        private void OpenGetQuoteDialog(string zipArchiveBase64)
        {
            try
            {
                var doc = _uiapp.ActiveUIDocument.Document;
                var projectInformation = doc.ProjectInformation;
                var getAQuoteViewModel = new GetAQuoteViewModel(GetbillOfMaterials(doc),
                    zipArchiveBase64, projectInformation.Name, 
                    projectInformation.Number, doc.Title);
                getAQuoteViewModel.GetAQuoteSubmitted += 
                    GetAQuoteViewModel_GetAQuoteSubmitted;
                var getAQuoteView = new GetAQuoteView
                {
                    DataContext = getAQuoteViewModel
                };
                getAQuoteView.Closed += GetAQuoteView_Closed;
                getAQuoteView.ShowDialog();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // The quote window did not open, so nothing else hides the loader.
                ToggleLoaderVisibility(false);
            }
        }

        /// <summary>
        /// Runs when the quote window closes by any path, so the loader never stays on after a
        /// quote dialog ends.
        /// </summary>
        private void GetAQuoteView_Closed(object sender, EventArgs e)
        {
            ToggleLoaderVisibility(false);
        }

        /// <summary>
        /// Appends an increasing number until the name is free. For example, if "Proj - BOM.zip"
        /// and "Proj - BOM (1).zip" both exist, the result is "Proj - BOM (2).zip".
        /// </summary>
        private string GetUniqueSaveFilePath(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string fileExtension = Path.GetExtension(filePath);

            string uniqueFilePath = filePath;
            int counter = 1;

            while (File.Exists(uniqueFilePath))
            {
                string uniqueFileName = $"{fileName} ({counter++})";
                uniqueFilePath = Path.Combine(directory, uniqueFileName + fileExtension);
            }

            return uniqueFilePath;
        }


        /// <summary>
        /// An empty string from the directory picker means the user cancelled, and nothing is
        /// written. The Base64 archive is decoded back to zip bytes and saved as the document title
        /// plus " - BOM.zip", with a number added when needed. A dialog then offers to open the
        /// folder through the shell. Any exception is logged and the method returns, so the caller
        /// still hides the loader.
        /// </summary>
        private void SaveQuote()
        {
            try
            {
                var doc = _uiapp.ActiveUIDocument.Document;

                string directoryPath = DirectorySelection.SelectDirectory("Select directory to save BOM files");
                if (directoryPath == "")
                    return;

                byte[] zipArchiveBytes = Convert.FromBase64String(_archiveBase64);
                File.WriteAllBytes(GetUniqueSaveFilePath(directoryPath + "\\" + doc.Title + " - BOM.zip"), zipArchiveBytes);

                var openDirectoryStartInfo = new ProcessStartInfo
                {
                    FileName = directoryPath,
                    UseShellExecute = true
                };
                Action openDirectoryButtonAction =
                    () => Process.Start(openDirectoryStartInfo);

                var customMessageView = new CustomMessageView();
                var customMessageVM = new CustomMessageViewModel("BOM Exported Successfully!", "Open Folder",
                     openDirectoryButtonAction, "Close");
                customMessageView.DataContext = customMessageVM;
                customMessageView.ShowDialog();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Collects every non-type element in the five categories across the whole document, not
        /// only the selected elements. Model, manufacturer, URL, description and assembly code come
        /// from each element's type. Family instances become RevitFamilyInstance; any other element
        /// becomes RevitConduit with its diameter, length, part number and trade size.
        /// </summary>
        private ICollection<BillMaterial> GetbillOfMaterials(Document document)
        {

            //Conduits, Conduit Fittings, Electrical Equipment, Electrical Fixtures, Specialty Equipment.
            List<BuiltInCategory> catsToCheck = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_SpecialityEquipment,
            };

            ElementMulticategoryFilter multiFilter = new ElementMulticategoryFilter(catsToCheck);

            List<IGrouping<string, BaseRevitElement>> grouppedBillMaterial = new FilteredElementCollector(document)
                .WherePasses(multiFilter)
                .WhereElementIsNotElementType()
                .Select(e =>
                {
                    ElementType elementType = document.GetElement(e.GetTypeId()) as ElementType;
                    string assemblyCode = elementType.get_Parameter(BuiltInParameter.UNIFORMAT_CODE).AsString();
                    string manufacturer = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsString();
                    string model = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_MODEL).AsString();
                    string url = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_URL).AsString();
                    string description = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString();
                    if (e is FamilyInstance)
                    {
                        return new RevitFamilyInstance(elementType.FamilyName, elementType.Name, model, description, assemblyCode, manufacturer, url) as BaseRevitElement;
                    }
                    return new RevitConduit(elementType.FamilyName, elementType.Name, model, description, assemblyCode, manufacturer, url,
                        e.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsValueString(),
                        e.get_Parameter(BuiltInParameter.RBS_CURVE_LENGTH_PARAM).AsDouble(),
                        e.get_Parameter(SharedParameters.PartNumberGuid)?.AsString(),
                        e.get_Parameter(SharedParameters.TradeSizeGuid)?.AsString()) as BaseRevitElement;
                }
                )
                .OrderBy(re => (re.GetType() == typeof(RevitFamilyInstance) ? 0 : 1)).ThenBy(re => re.ToString())
                .GroupBy(re => re.ToString())
                .ToList();

            ICollection<BillMaterial> billOfMaterials = new List<BillMaterial>();

            foreach (IGrouping<string, BaseRevitElement> billMaterialGroup in grouppedBillMaterial)
            {
                BaseRevitElement sampleBillMaterial = billMaterialGroup.First();
                var newBillMaterial = new BillMaterial()
                {
                    PartDescription = billMaterialGroup.Key,
                    Family = sampleBillMaterial.Family,
                    Type = sampleBillMaterial.Type,
                    Model = sampleBillMaterial.Model,
                    Description = sampleBillMaterial.Description,
                    AssemblyCode = sampleBillMaterial.AssemblyCode,
                    Manufacturer = sampleBillMaterial.Manufacturer,
                    Url = sampleBillMaterial.Url,
                };

                // Instances are counted as whole units. Conduit lengths are summed in Revit's
                // internal unit, feet, so runs of 10, 12.5 and 7.5 sharing one description give a
                // quantity of 30 feet.
                if (sampleBillMaterial is RevitFamilyInstance)
                {
                    newBillMaterial.Quantity = billMaterialGroup.Count();
                    newBillMaterial.Unit = Unit.Integer;
                }
                else if (sampleBillMaterial is RevitConduit)
                {
                    var sampleBillMaterialAsConduit = sampleBillMaterial as RevitConduit;
                    newBillMaterial.Quantity = billMaterialGroup.Select(re => re as RevitConduit).Sum(rc => rc.Length);
                    newBillMaterial.Unit = Unit.Feet;
                    newBillMaterial.PartNumber = sampleBillMaterialAsConduit.PartNumber;
                    newBillMaterial.TradeSize = sampleBillMaterialAsConduit.TradeSize;
                }

                billOfMaterials.Add(newBillMaterial);
            }

            return billOfMaterials;
        }

        /// <summary>
        /// Shows the result message with the success flag and contact from the event, then hides
        /// the loader once that message closes.
        /// </summary>
        private void GetAQuoteViewModel_GetAQuoteSubmitted(object sender, GetAQuoteSubmittedEventArgs e)
        {
            var getAQuoteMessageViewModel = new GetAQuoteMessageViewModel(
                e.IsSuccessful, e.Contact);
            var getAQuoteMessageView = new GetAQuoteMessageView
            {
                DataContext = getAQuoteMessageViewModel
            };
            getAQuoteMessageView.ShowDialog();
            ToggleLoaderVisibility(false);
        }

        #endregion
    }

}
