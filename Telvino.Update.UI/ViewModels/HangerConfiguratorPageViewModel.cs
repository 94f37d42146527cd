using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.Plugin.Events;
using Telvino.Update.Plugin.Models;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models.Hanger;
using Telvino.Update.UI.ViewModels.Utility;
using Telvino.Update.UI.Views;
using Telvino.Update.UI.Views.HangerConfigurator;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static Telvino.Update.SharedResources.Icons;
using Parameter = Autodesk.Revit.DB.Parameter;
using ConduitRun = Telvino.Update.UI.ViewModels.Utility.ConduitRun;

namespace Telvino.Update.UI.ViewModels
{
	public partial class HangerConfiguratorPageViewModel : BindableBase
    {
		private HangerSeriesOptions optionsWindow;
		public ICommand CreateNewHangerCommand
        {
			get { return new DelegateCommand(OpenCustomizationOptions); }
        }
		public ICommand PlaceSingleFamilyInstanceCommand
        {
			get { return new DelegateCommand<HangerItem>(PlaceSingleFamily); }
		}
		public ICommand PlaceSeriesCommand
        {
			get { return new DelegateCommand<HangerItem>(PlaceFamiliesInSeries); }
		}
		public ICommand HangerEditCommand
        {
			get { return new DelegateCommand<HangerItem>(EditHanger); }
		}
		public BitmapSource TelvinoLogo => ResourcesManager.Icons.TelvinoLogo;
		private HangerEditing hangerEditing = new HangerEditing();
		private HangerSeriesOptionsViewModel _hangerOptionsViewModel;
        private ConfigureAndLoadExternalEvent exEvent;
		private System.Windows.Threading.Dispatcher mainDispatcher;
		private ObservableCollection<HangerItem> _hangers;
		private BitmapSource HangerPlaceholderImage = ResourcesManager.Icons.HangerPlaceholder;
		private string _baseFilePath = UIResources.FamilyStoragePath + "\\" + Authorization.CurrentUnitSystem + "\\ConfiguredHangers";
		private double maxHeightDifferenceForSystemElements = 0.25d;
		private double mmToInchFactor = 0.0393701d;
		private int hangerId;
		private FileSystemWatcher watcher;
		private HangerItem _selectedItem;

		public ObservableCollection<HangerItem> Hangers
		{
			get { return _hangers; }
			set { SetProperty(ref _hangers, value); }
		}

		public HangerItem SelectedItem
		{
			get { return _selectedItem; }
			set { SetProperty(ref _selectedItem, value); }
		}

        public HangerConfiguratorPageViewModel(ConfigureAndLoadExternalEvent externalEvent, System.Windows.Threading.Dispatcher dispatcher)
        {
			exEvent = externalEvent;
			Hangers = new ObservableCollection<HangerItem>();
			mainDispatcher = dispatcher;
			_hangerOptionsViewModel = new HangerSeriesOptionsViewModel();
			SetDefaultHangerOptions();
			PurgeUnusedThumbnails();
			GetAllHangers();

			// Initial set watcher
			SetFileWatcher();
		}

		/// <summary>
		/// Cleans up all unused thumbnails (png) that don't have a corresponding rfa file
		/// </summary>
        private void PurgeUnusedThumbnails()
        {
			if (!Directory.Exists(_baseFilePath))
				return;
			var allThumbnails = Directory.EnumerateFiles(_baseFilePath, "*.png").ToList();

			foreach (var thumbnail in allThumbnails)
			{
				// If there's a thumbnail that doesn't have a RFA file, we need to delete it
				if (!File.Exists(thumbnail.Replace(".png", ".rfa")))
					File.Delete(thumbnail);
			}
        }

		/// <summary>
		/// This constructor should only be used in the hanger configurator window, NOT the main window.
		/// This view model is only used for one purpose in this one case - it's a lite view model that exists
		/// to spawn a temporary file watcher.
		/// </summary>
		/// <param name="dispatcher"></param>
        public HangerConfiguratorPageViewModel(System.Windows.Threading.Dispatcher dispatcher)
        {
			Hangers = new ObservableCollection<HangerItem>();
			mainDispatcher = dispatcher;
			_hangerOptionsViewModel = new HangerSeriesOptionsViewModel();
			SetDefaultHangerOptions();
			GetAllHangers();
			SetFileWatcher();
		}

		/// <summary>
		/// Clears, resets, and re-scans the hanger file path. This is primarily intended for
		/// temporary hanger options, which are kept in a system directory.
		/// </summary>
		public void ResetHangerFilePath()
		{
			_baseFilePath = UIResources.FamilyStoragePath + "\\" + Authorization.CurrentUnitSystem + "\\ConfiguredHangers";
			Hangers.Clear();
			GetAllHangers();
			SetFileWatcher();
		}


		private void SetDefaultHangerOptions()
        {
			
			_hangerOptionsViewModel.DistanceFeet = "2";
			_hangerOptionsViewModel.DistanceInch = "0";
			_hangerOptionsViewModel.XDistanceFeet = "0";
			_hangerOptionsViewModel.XDistanceInch = "0";
			_hangerOptionsViewModel.YDistanceFeet = "0";
			_hangerOptionsViewModel.YDistanceInch = "0";
			_hangerOptionsViewModel.ZDistanceFeet = "0";
			_hangerOptionsViewModel.ZDistanceInch = "0";
			_hangerOptionsViewModel.StartOffsetFeet = "0";
			_hangerOptionsViewModel.StartOffsetInch = "6";
        }

		// Loads up all the hangers found into each HangerItem
		private void GetAllHangers()
        {
			if (!Directory.Exists(_baseFilePath))
				Directory.CreateDirectory(_baseFilePath);

			// enumerate all files in the RFA Directory
			List<string> filesFound = Directory.EnumerateFiles(_baseFilePath, "*.rfa").ToList();

			// load them into the library
			foreach (string file in filesFound)
			{
				BitmapSource thumbnail = HangerPlaceholderImage;
				if (File.Exists((_baseFilePath + "\\" + Path.GetFileNameWithoutExtension(file) + ".png")))
				{
					thumbnail = BitmapImageFromFile(_baseFilePath + "\\" + Path.GetFileNameWithoutExtension(file) + ".png");
				}

				var hanger = new HangerItem(Path.GetFileNameWithoutExtension(file), file, thumbnail, DownloadHangerBOM, OpenHangerOptions, "CUSTOM_TRAPEZE");
				Hangers.Add(hanger);
			}
		}

		private void DownloadHangerBOM(HangerItem hanger)
        {

			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Title = "Save hanger BOM pdf file";
			sfd.FileName = hanger.Name + ".pdf";
			sfd.Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
			sfd.DefaultExt = ".pdf";

			if (sfd.ShowDialog() == true)
			{
				var hangerBrowser = GetHangerBrowserForConfiguratorItem(exEvent, "2020", hanger, sfd.FileName);
				hangerBrowser.Closed += (sender, e) =>
				{
					try
					{
						if (File.Exists(sfd.FileName))
						{
							var openDirectoryStartInfo = new ProcessStartInfo
							{
								FileName = Directory.GetParent(sfd.FileName).FullName,
								UseShellExecute = true
							};

							Action openFolderAction = () => Process.Start(openDirectoryStartInfo);

							var customMsg = new CustomMessageView();
							var vm = new CustomMessageViewModel("BOM Exported Successfully!", "Open Folder", openFolderAction, "Close");
							customMsg.DataContext = vm;
							customMsg.ShowDialog();
						}
						else
                        {
							MessageBox.Show("BOM export failed, please try again later.");
                        }

					}
					catch (Exception ex)
					{
						Logger.LogException(ex);
					}

				};

				hangerBrowser.ShowDialog();
			}


		}

		/// <summary>
		/// This method will open the given image file and convert it to a WPF BitmapImage.
		/// It is carefully coded to not maintain a lock on the the given image file.
		/// NOTE: THe image will be frozen, so to modify it see:
		///		https://stackoverflow.com/questions/1165066/changing-the-source-of-an-image-loses-original-files-lock
		/// </summary>
		/// <param name="filepath">The full file path to the image</param>
		/// <returns>A frozen, lock-free BitmapImage</returns>
		public static BitmapSource BitmapImageFromFile(string filepath)
        {
			BitmapImage bitmapImage = new BitmapImage();
			using (FileStream fileStream = new FileStream(filepath, FileMode.Open))
            {
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = fileStream;
				// With OnLoad the image is read completely inside the using block, so the stream
				// can be closed and the file stays unlocked.
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
			}
			bitmapImage.Freeze();

			return bitmapImage;
        }

		public void RenameHanger(string oldName, string newName)
        {
			var hanger = Hangers.Where(h => h.Name == oldName).FirstOrDefault();
			// The index is read before the null check; a missing name gives -1 here but returns
			// before it is used.
			int hangerIndex = Hangers.IndexOf(hanger);
			if (hanger == null)
				return;

			var newFileName = Path.Combine(Path.GetDirectoryName(hanger.FileName), newName + Path.GetExtension(hanger.FileName));

            try
            {
				if (File.Exists(hanger.FileName))
					File.Move(hanger.FileName, newFileName);

				var oldThumbnailName = _baseFilePath + "\\" + Path.GetFileNameWithoutExtension(hanger.FileName) + ".png";
				var newThumbnailName = _baseFilePath + "\\" + Path.GetFileNameWithoutExtension(newFileName) + ".png";

				// The thumbnail is copied rather than moved. The old item is removed and
				// GC.Collect runs before the old file is deleted.
				if (File.Exists(oldThumbnailName))
					File.Copy(oldThumbnailName, newThumbnailName);

				// A hanger without a thumbnail shows the placeholder, as in the hanger list.
				var updatedHanger = new HangerItem(newName, newFileName, File.Exists(newThumbnailName) ? BitmapImageFromFile(newThumbnailName) : HangerPlaceholderImage, DownloadHangerBOM, OpenHangerOptions, "CUSTOM_TRAPEZE");
				Hangers.Remove(hanger);
				GC.Collect();
				// The old thumbnail is deleted after the item showing it has been dropped.
				if (File.Exists(oldThumbnailName))
					File.Delete(oldThumbnailName);
				Hangers.Insert(hangerIndex, updatedHanger);

				RenameFamilyAndTypeInProject(oldName, newName);
            }
            catch (Exception ex)
            {

				Logger.LogException(ex);
            }

        }

		private void SetFileWatcher()
		{
			try
			{
				// The old watcher's handlers are detached so a replaced watcher cannot add
				// duplicate items, and the old watcher is disposed.
				if (watcher != null)
				{
					watcher.Created -= Watcher_Created;
					watcher.Deleted -= Watcher_Deleted;
					watcher.Renamed -= Watcher_Renamed;
					watcher.Dispose();
				}

				watcher = new System.IO.FileSystemWatcher(_baseFilePath, "*.rfa");
				watcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.LastAccess;
				watcher.Created += Watcher_Created;
				watcher.Deleted += Watcher_Deleted;
				watcher.Renamed += Watcher_Renamed;
				watcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error");
				Logger.LogException(ex);
			}
		}

		private void Watcher_Created(object sender, FileSystemEventArgs e)
		{

			// Watcher events arrive on pool threads; the collection is changed only through the UI
			// dispatcher.
			mainDispatcher.BeginInvoke((Action)delegate ()
			{

				// Already-listed paths are skipped, because created events can repeat or follow an
				// earlier scan.
				if (Hangers.Where(h => h.FileName == e.FullPath).Count() > 0)
					return;

				BitmapSource thumbnail = HangerPlaceholderImage;
				var thumbnailFilePath = _baseFilePath + "\\" + Path.GetFileNameWithoutExtension(e.FullPath) + ".png";

				// Check if there's a duplicate thumbnail (that doesn't share the same name) that it could be copied from
				CheckForThumbnailAndDuplicate(thumbnailFilePath, e.FullPath);

				if (File.Exists(thumbnailFilePath))
				{
					thumbnail = BitmapImageFromFile(thumbnailFilePath);
				}

				Hangers.Insert(0, new HangerItem(Path.GetFileNameWithoutExtension(e.FullPath), e.FullPath, thumbnail, DownloadHangerBOM, OpenHangerOptions, "CUSTOM_TRAPEZE"));
			});
		}

		/// <summary>
		/// This method will check for a missing thumbnail file, and additionally check for duplicate of an existing file.
		/// This is intended to handle cases where someone uses Windows Explorer to copy/paste a .rfa file from one folder
		/// to another. The FileSystemWatcher won't fire off for the thumbnail files, so we need to proactively check for any
		/// container hangars that have duplicates.
		/// </summary>
		/// <param name="thumbnailFilePath">The thumbnail we expect, based on the name of the file at fullPath</param>
		/// <param name="fullPath">The full path to the .rfa file.</param>
        private void CheckForThumbnailAndDuplicate(string thumbnailFilePath, string fullPath)
        {
			if (File.Exists(thumbnailFilePath))
				return;

			// If it doesn't exist, then check for a duplicate. We'll iterate over the thumbnails already in our directory
			// to search for duplicates.
			var allThumbnails = Directory.EnumerateFiles(_baseFilePath, "*.png").ToList();
			var fileName = Path.GetFileNameWithoutExtension(fullPath);

			// For each thmb, we'll consider it to be a duplicate if:
			//		the file (rfa) associated with a fileName contains the thmb name, 
			//		and the file name and thmb name are not exactly equal.
			// Equal names would not be considered duplicates, they would be the same hanger.
			var dupeThmb = allThumbnails.Select(thmb => Path.GetFileNameWithoutExtension(thmb))
				.Where(x => fileName.Contains(x) && x != fileName).FirstOrDefault();

			// If we didn't find any duplicates, get out of here
			if (dupeThmb == null)
				return;

			File.Copy(_baseFilePath + "\\" + Path.GetFileNameWithoutExtension(dupeThmb) + ".png", thumbnailFilePath, true);
        }

		private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {

			mainDispatcher.BeginInvoke((Action)delegate ()
			{
				var item = Hangers.Where(x => x.FileName.Equals(e.OldFullPath)).FirstOrDefault();
				if (item != null)
				{
					item.Name = Path.GetFileNameWithoutExtension(e.Name);
					item.FileName = e.FullPath;
				}
			});

		}

		private void Watcher_Deleted(object sender, FileSystemEventArgs e)
		{

			mainDispatcher.BeginInvoke((Action)delegate ()
			{
				Hangers.Remove(Hangers.Where(x => x.FileName.Equals(e.FullPath)).FirstOrDefault());
			});

		}

		// opens the hanger customization options after the procedure tab was selected
		private void OpenCustomizationOptions()
		{
			try
			{
				HangerBrowser rfaBrowser;
				var revitVersion = AddinDataProperties.GetAddinDataProperties().uiapp.Application.VersionNumber;
				var elements = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Selection.GetElementIds();
				List<ElementId> allElementIds = elements.ToList();
				var unitSystem = Authorization.CurrentUnitSystem;

				ElementId firstSelectedElement = allElementIds.FirstOrDefault();

				bool hasMultipleSelectedTiers = false;
				bool hasCorrectCountOfSelectedElements = false;

				if(allElementIds.Count > 0 && !hangerEditing.IsActive)
                {
					try
					{
						var startSegments = ConduitHelper.GetStartSegments(allElementIds.Select(el => AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document.GetElement(el)).ToList());

						// A multi-tier hanger requires the start segments to form exactly one
						// aligned group.
						hasCorrectCountOfSelectedElements = GetAlignedElements(startSegments).Count == 1;
						hasMultipleSelectedTiers = !CheckIfSameHeightLevels(startSegments);
						allElementIds = startSegments.Select(el => el.Id).ToList();
					}
					catch (Exception ex)
					{
						var message = ex.Message;
						MessageBox.Show("Not all of the selected Elements are allowed");
						return;
					}
				}

				// An existing family was selected => only edit
				if (hangerEditing.IsActive && SelectedItem != null)
				{
					rfaBrowser = GetHangerBrowserForConfiguratorItem(exEvent, revitVersion, SelectedItem);
					// Close hanger configurator window
					optionsWindow.Close();
				}
				// Multi-tier selection
				else if (hasMultipleSelectedTiers && hasCorrectCountOfSelectedElements)
				{
					var parameters = GetMultiTierData(allElementIds.Select(el => AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document.GetElement(el)).ToList());

					if (parameters == null)
						return;

					// Every browser opened from a selection is flagged as selection based.
					parameters.Add("selectionBased", "true");

					rfaBrowser = new HangerBrowser(exEvent, revitVersion, "CUSTOM_TRAPEZE", unitSystem, parameters);
				}
				else if(hasMultipleSelectedTiers && !hasCorrectCountOfSelectedElements)
                {
					MessageBox.Show("To create a multitier hanger, select parallel elements");
					return;
                }

				else if (firstSelectedElement != null)
				{
					Element selectedElement = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document.GetElement(firstSelectedElement);
					var elementCategory = GetHangerTypeFromElement(selectedElement);
					var defaultParameters = GetParamsFromElement(selectedElement);

					// Add number and spacing between pipe and conduit in the imperial case - it will be needed to populate default fiberglass channel position params
					if (elementCategory.Equals("PIPE_AND_CONDUIT") && unitSystem == "IMPERIAL")
                    {

						var numberOfPipesAndConduitsInSelection = GetNumberOfPipesInSelection(allElementIds.Select(id => selectedElement.Document.GetElement(id)).ToList());
						defaultParameters.Add("numberOfPipeAndConduit", numberOfPipesAndConduitsInSelection.ToString());

						if (allElementIds.Count > 1)
                        {
							var distanceDifference = GetMinDistanceBetweenPipes(allElementIds.Select(x => selectedElement.Document.GetElement(x)).ToList());

							defaultParameters.Add("betweenPipeConduitDistance", UnitConversion.FeetToInchString(distanceDifference));
						}

					}

					// Add default channel span
					if (unitSystem == "METRIC")
                    {
						// 500 mm is 19.69 in, which rounds to 20 in. This value only survives for
						// categories that do not overwrite it in the switch below.
						var defaultSpanInInch = Math.Round(500 * mmToInchFactor);
						switch (elementCategory)
                        {
							case "DUCT":
                                if (!defaultParameters.TryGetValue("ductWidth", out var ductWidth))
                                {
									ductWidth = "0";
                                }
								defaultSpanInInch = double.Parse(ductWidth, CultureInfo.InvariantCulture);
								break;

							case "CABLE_TRAY":
                                if (!defaultParameters.TryGetValue("trayWidth", out var trayWidth))
                                {
									trayWidth = "0";

                                }
								defaultSpanInInch = double.Parse(trayWidth, CultureInfo.InvariantCulture);

								// Cable trays get 120 mm, about 4.72 in, added to the tray width.
								defaultSpanInInch += 120 * mmToInchFactor;
								break;

							case "PIPE_AND_CONDUIT":
								var firstAndLastPipes = GetPipesRowWidth(allElementIds, out Curve middlePipesCurve);
								// 2 * 20 mm (margin at each side). Maximum pipe diameter would not be recognized, so channel could be too short
								defaultSpanInInch = firstAndLastPipes + (40 * mmToInchFactor);
								break;
						}

						// All hangers are made for Trapeze type now anyway
						elementCategory = "CUSTOM_TRAPEZE";
						// In metric, the category-specific defaults are replaced by the channel
						// span alone, and the type becomes CUSTOM_TRAPEZE.
						defaultParameters = new Dictionary<string, string>();
						defaultParameters.Add("channelSpan", UnitConversion.DoubleRoundToString(defaultSpanInInch));
					}

					defaultParameters.Add("selectionBased", "true");

					rfaBrowser = new HangerBrowser(exEvent, revitVersion, elementCategory, unitSystem, defaultParameters);
				}
				else
				{
					// Open hanger browser window
					rfaBrowser = new HangerBrowser(exEvent, revitVersion, "CUSTOM_TRAPEZE", unitSystem, null);
				}

				// Listen to hanger browser close
				rfaBrowser.Closed += Browser_Closed;

				// Follow the life of the thread - prevent app from running in the background
				rfaBrowser.ShowDialog();
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				MessageBox.Show(ex.Message, "Error");
			}
		}

		private HangerBrowser GetHangerBrowserForConfiguratorItem(ConfigureAndLoadExternalEvent exEvent, string revitVersion, HangerItem selectedItem, string pdfFilePath = "")
        {
			Dictionary<string, string> revitParameters = HangerParametersUtility.GetHangerParameters(selectedItem);
			var hangerType = HangerParametersUtility.GetHangerTypeFromParameter(revitParameters);

			// The indexer throws when there is no "Creation Units" key; the fallback only covers a
			// null value.
			var unitSystem = revitParameters["Creation Units"] ?? "IMPERIAL";


			var json = JsonConvert.SerializeObject(revitParameters);
			var revitBase64Parameters = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

			var parameters = new Dictionary<string, string>
				{
					{ "revitParameters", revitBase64Parameters },
					{ "hangerName", selectedItem.Name }
				};

            if (!string.IsNullOrEmpty(pdfFilePath))
            {
				// A quantity is sent only when exporting a PDF.
				parameters.Add("quantity", "1");
            }

			return new HangerBrowser(exEvent, revitVersion, hangerType, unitSystem, parameters, pdfFilePath);
		}

		private bool CheckIfSameHeightLevels(IEnumerable<Element> elements)
		{
			IEnumerable<Curve> allCurves = elements.Select(el => (el.Location as LocationCurve).Curve);

			var middlePoint = (allCurves.FirstOrDefault().GetEndPoint(0) + allCurves.FirstOrDefault().GetEndPoint(1)) / 2;
			var middlePoints = allCurves.Select(crv => crv.Project(middlePoint)).ToList();


			// If a Pipe is not between other elements, it's not an arm, rather second tier - depth check does't matter
			return (middlePoints.All(mid => Math.Abs(mid.XYZPoint.Z - middlePoint.Z) < maxHeightDifferenceForSystemElements));
		}

		private double GetMinDistanceBetweenPipes(List<Element> elements)
		{
			IEnumerable<Curve> allCurves = elements.Select(el => (el.Location as LocationCurve).Curve);

			var middlePoint = (allCurves.FirstOrDefault().GetEndPoint(0) + allCurves.FirstOrDefault().GetEndPoint(1)) / 2;

			double distance = elements.Select(el =>
			{
				var thisMiddlePt = GetProjectedMiddle(middlePoint, el);
				return elements.Select(elem =>
				{
					var elemMiddle = GetProjectedMiddle(middlePoint, elem);
					var distToPt = elemMiddle.DistanceTo(thisMiddlePt);

					// A zero distance is the element compared with itself, or an overlapping one.
					// It is replaced with a large value so it cannot become the minimum.
					return distToPt != 0 ? distToPt : 100000d;

				}).Min();
			}).ToList().Min();

			return distance;
		}

		private XYZ GetProjectedMiddle(XYZ mainMiddlePt, Element el)
		{
			return (el.Location as LocationCurve).Curve.Project(mainMiddlePt).XYZPoint;
		}

		// Gets furthest elements by checking the distance from one to another
		// in X-Y plane The Z differential does not matter => each tier will be handled differently
		private List<Element> GetFurthestElements(List<Element> elements, out double maxDistance)
		{
			IEnumerable<Curve> allCurves = elements.Select(el => (el.Location as LocationCurve).Curve);

			var middlePoint = (allCurves.FirstOrDefault().GetEndPoint(0) + allCurves.FirstOrDefault().GetEndPoint(1)) / 2;
			List<KeyValuePair<double, List<Element>>> allElementsDistances = elements.Select(el =>
			{
				var thisMiddlePt = GetProjectedMiddle(middlePoint, el);

				var maxDist = elements
				// Project all curves to a middle XY plane
				.Select(elem => GetProjectedMiddle(middlePoint, elem).DistanceTo(thisMiddlePt))
				.Max();

				// The partner is the first element at exactly the maximum distance; floating-point
				// equality holds here because the same computation is repeated.
				var elemm = elements.FirstOrDefault(elem => GetProjectedMiddle(middlePoint, elem).DistanceTo(thisMiddlePt).Equals(maxDist));

				return new KeyValuePair<double, List<Element>>(maxDist, new List<Element>() { el, elemm });

			}).ToList();

			var maxOverallDistance = allElementsDistances.Select(el => el.Key).Max();
			maxDistance = maxOverallDistance;

			return allElementsDistances.FirstOrDefault(pair => pair.Key == maxOverallDistance).Value;
		}

		// Gets furthest elements by checking the distance from one to another
		// The Z differential does not matter => each tier will be handled differently
		private List<Curve> GetFurthestCurves(List<Curve> curves, out double maxDistance)
		{
			var middlePoint = (curves.FirstOrDefault().GetEndPoint(0) + curves.FirstOrDefault().GetEndPoint(1)) / 2;
			List<KeyValuePair<double, List<Curve>>> allElementsDistances = curves.Select(crv =>
			{
				var thisMiddlePt = crv.Project(middlePoint).XYZPoint;

				var maxDist = curves
				// Project all curves to a middle XY plane
				.Select(cr => cr.Project(middlePoint).XYZPoint.DistanceTo(thisMiddlePt))
				.Max();

				var elemm = curves.FirstOrDefault(cr => cr.Project(middlePoint).XYZPoint.DistanceTo(thisMiddlePt).Equals(maxDist));

				return new KeyValuePair<double, List<Curve>>(maxDist, new List<Curve>() { crv, elemm });

			}).ToList();

			var maxOverallDistance = allElementsDistances.Select(el => el.Key).Max();
			maxDistance = maxOverallDistance;

			return allElementsDistances.FirstOrDefault(pair => pair.Key == maxOverallDistance).Value;
		}


		private double GetPipesRowWidth(List<ElementId> selectedElementIds, out Curve middleCurve)
		{
			var elementsInSelection = selectedElementIds.Select(id => AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document.GetElement(id)).ToList();

			IEnumerable<Curve> allCurves = elementsInSelection.Select(el => (el.Location as LocationCurve).Curve);
			double elementsDepth;
			var edgeElements = GetFurthestElements(elementsInSelection, out elementsDepth);
			middleCurve = allCurves.FirstOrDefault();
			// A width of 0 tells the caller that no pair of edge elements was found.
			if (edgeElements == null || edgeElements.Count != 2)
				return 0;

			// Width textbox is made from the first pipe center to last pipe center
			// Offsetting it for channel span and buffer to start and end elements
			middleCurve = GetPipesMiddleCurve(elementsInSelection, edgeElements);
			var channelSpanInInch1 = GetChannelLengthFromElement(edgeElements[0]);
			var channelSpanInInch2 = GetChannelLengthFromElement(edgeElements[1]);

			// Depth in feet is converted to inches, then half of each edge element's channel
			// length is added. Example: 1.5 ft apart with 4 in and 2 in pipes gives 18 + 2 + 1 =
			// 21 in.
			return elementsDepth * 12 + (channelSpanInInch1 / 2) + (channelSpanInInch2 / 2);
		}

		private Curve GetPipesMiddleCurve(List<Element> allPipes, List<Element> edgePipes)
		{
			// Project smaller pipe middle point on a line formed by two edge pipes
			// The direction of the extension Line must be parallel, so Project method will work fine
			var middleChannelCurve = GetMiddleCurveFromElements(allPipes);

			var firstPipe = (edgePipes[0].Location as LocationCurve).Curve;
			var secondPipe = (edgePipes[1].Location as LocationCurve).Curve;

			var firstChannelSpan = GetChannelLengthFromElement(edgePipes[0]) / 2;
			var secondChannelSpan = GetChannelLengthFromElement(edgePipes[1]) / 2;

			// Prepare for second pipe to calculate width
			var directionSecondPipe = (secondPipe.GetEndPoint(1) - secondPipe.GetEndPoint(0)).Normalize();

			var secondPipeMiddlePoint = (secondPipe.GetEndPoint(0) + secondPipe.GetEndPoint(1)) / 2;

			// Find vector between projected middle point to middle point
			var extensionRight = new XYZ(secondPipe.Project(secondPipeMiddlePoint).XYZPoint.X,
				secondPipe.Project(secondPipeMiddlePoint).XYZPoint.Y, secondPipeMiddlePoint.Z) - secondPipeMiddlePoint;
			extensionRight = extensionRight.Normalize();
			// The middle curve is moved by the difference of the half spans, so a row with edge
			// elements of different widths centres on the channel rather than on the centrelines.
			var middleChannelOffset = secondChannelSpan - firstChannelSpan;

			// Ignore height
			var extensionToMakeLine = new XYZ(extensionRight.X, extensionRight.Y, 0).Multiply(middleChannelOffset);

			// Middle + extension
			var translate = Transform.CreateTranslation(extensionToMakeLine);
			var transSmallPipe = middleChannelCurve.CreateTransformed(translate);

			return transSmallPipe;
		}

		// Makes all vectors with the same direction
		private List<Curve> UnifyCurvesDirection(List<Curve> curves)
        {
			var curveDirections = curves.Select(crv => GeometryHelper.GetDirection(crv));

			// Gets the most frequent direction to be used as the main one
			var dir = curveDirections.GroupBy(i => i).OrderByDescending(grp => grp.Count()).Select(grp => grp.Key).First();

			return curves.Select(crv => !GeometryHelper.GetDirection(crv).IsAlmostEqualTo(dir) ? crv.CreateReversed() : crv).ToList();
        }

		// Tries to get a common curve that's between the curves centered around their
		// most outward point
		private Curve GetCommonCurve(List<Curve> curves)
        {
			var sampleCurve = curves.FirstOrDefault();

			var sameDirectionCurves = UnifyCurvesDirection(curves);

			var middlePoint = GeometryHelper.GetMiddle(sampleCurve);

			// The sample curve is extended 1000 ft each way so every endpoint projects onto its
			// interior instead of being clamped to an end.
			sampleCurve = GeometryHelper.ExtendCurve(sampleCurve, 1000, 1000);

			var startPts = sameDirectionCurves.Select(crv => sampleCurve.Project(crv.GetEndPoint(0)).XYZPoint);
			var endPts = sameDirectionCurves.Select(crv => sampleCurve.Project(crv.GetEndPoint(1)).XYZPoint);

			// The start and end chosen are those nearest the sample midpoint, which gives the
			// overlapping stretch shared by all the curves.
			var start = GeometryHelper.GetClosestPoint(middlePoint, startPts.ToList());
			var end = GeometryHelper.GetClosestPoint(middlePoint, endPts.ToList());

			return Line.CreateBound(start, end);
        }

		private void Browser_Closed(object sender, EventArgs e)
		{
			string originalName = "";
			if (hangerEditing.IsActive)
				originalName = hangerEditing.HangerName ?? "";
			WebconfigData args = ((HangerBrowser)sender).WData;

			// Windows closed by cross or PDF Export
			if (args == null)
			{
				Hangers.Clear();
				GetAllHangers();
				hangerEditing.Deactivate();
				return;
			}

			HangerItem createdItem = null;
			// Document work runs in the Revit API context. The continuation goes back to the UI
			// synchronization context to finish editing.
			AddinDataProperties.GetAddinDataProperties().RvtTask.Run(uiapp =>
			{
				try
				{
					var unitSystem = Authorization.CurrentUnitSystem;
					var doc = uiapp.Application.OpenDocumentFile(args.FilePath);

					try
					{
						Actions.ChangeParameters(doc, args.InputData.Parameters, args.InputData.InfoParameters, unitSystem);
						Actions.RenameCurrentType(doc, args.InputData.TypeName);
						Actions.CleanFamily(doc, args.InputData);
					}
					catch (Exception ex)
					{
						TaskDialog.Show("Error", ex.Message);
						hangerEditing.Deactivate();
						Logger.LogException(ex);
						// The half-updated family is closed unsaved, and no item is created.
						doc.Close(false);
						return;
					}
					var options = new SaveAsOptions
					{
						OverwriteExistingFile = true,
						MaximumBackups = 1,
						Compact = true
					};

					doc.SaveAs(args.FilePath, options);
					doc.Close(false);

					// Delete all versions of file to make more space for addins (OS)
					var fileToDelete = Path.GetDirectoryName(args.FilePath) + "\\"
						+ Path.GetFileNameWithoutExtension(args.FilePath) + ".0001.rfa";
					if (File.Exists(fileToDelete))
					{
						File.Delete(fileToDelete);
					}

					createdItem = new HangerItem(Path.GetFileNameWithoutExtension(args.FilePath), args.FilePath,
						BitmapImageFromFile(_baseFilePath + "\\" + Path.GetFileNameWithoutExtension(args.FilePath) + ".png"), DownloadHangerBOM, OpenHangerOptions, "CUSTOM_TRAPEZE");
				}
				catch (Exception ex)
                {
					TaskDialog.Show("Error", ex.Message);
					hangerEditing.Deactivate();
					Logger.LogException(ex);
				}

			}).ContinueWith(_ =>
			{
				CloseEditing(originalName, createdItem);
			}, TaskScheduler.FromCurrentSynchronizationContext());


		}

		private void CloseEditing(string originalName, HangerItem createdItem)
        {
			if (createdItem == null)
			{
				hangerEditing.Deactivate();
				return;
			}

			if (hangerEditing.IsActive)
			{
				// When editing, project instances are swapped to the new family; a newly created
				// hanger opens its placement options instead.
				ReplaceHangersInProject(originalName, createdItem.Name);
			}
			else
			{
				// When new created item is closed
				OpenHangerOptions(createdItem);
			}

			hangerEditing.Deactivate();
		}

		// Replaces all old hangers with new ones, but at the same positions(as of the family instances)
		private void ReplaceHangersInProject(string oldFamilyName, string newFamilyName)
		{
			AddinDataProperties.GetAddinDataProperties().RvtTask.Run(uiapp =>
			{
                var doc = uiapp.ActiveUIDocument.Document;

				using (Transaction t = new Transaction(doc, "Replace Family Instances"))
				{
					t.Start();
					try
					{

						var oldFamily = new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(el => el as Family).Where(fam => fam.Name == oldFamilyName).FirstOrDefault();
						if (oldFamily == null)
							return;

						// Rename momentarily, so the symbol can not be preloaded/opened by hanger option window
						var tempFamilyName = Guid.NewGuid().ToString();
						oldFamily.Name = tempFamilyName;


						// Instances are collected by the temporary name, after the rename.
						var oldFamilyInstances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Select(el => el as FamilyInstance).Where(fi => fi.Symbol.FamilyName == tempFamilyName).ToList();
						var newFamilyItem = Hangers.Where(hanger => hanger.Name == newFamilyName).FirstOrDefault();

						doc.LoadFamilyWithUIUnfreeze(newFamilyItem.FileName);

						
						var newFamilySymbol = (new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
							.Select(el => el as FamilySymbol)
							.Where(s => s.Name == newFamilyName && s.FamilyName == newFamilyName).FirstOrDefault();

						newFamilySymbol.Activate();

						foreach (var old in oldFamilyInstances)
						{
							old.Symbol = newFamilySymbol;
						}

						// Delete old family
						doc.Delete(oldFamily.Id);

					}
					catch (Exception ex)
					{
						Logger.LogException(ex);
						// A failed replacement is undone, so the old family keeps its name.
						t.RollBack();
						return;
					}

					t.Commit();
				}
			});
		}

		/// <summary>
		/// Renaming the Family and all associated symbols didn't work, because .Name is only settable, and not using the FamilyManager
		/// hasn't proved to be an acceptable solution, because it changed both the name of the family and the name of the symbol.
		/// </summary>
		/// <param name="oldFamilyName"></param>
		/// <param name="newFamilyName"></param>
		private void RenameFamilyAndTypeInProject(string oldFamilyName, string newFamilyName)
		{
			AddinDataProperties.GetAddinDataProperties().RvtTask.Run(uiapp =>
			{
				var doc = uiapp.ActiveUIDocument.Document;

				using (Transaction t = new Transaction(doc, "Rename Family"))
				{
					t.Start();
					try
					{
						var oldFamily = new FilteredElementCollector(doc).OfClass(typeof(Family)).Select(el => el as Family).Where(fam => fam.Name == oldFamilyName).FirstOrDefault();
						if (oldFamily == null)
							return;


                        // The family and each of its types are renamed separately, to the same new
                        // name.
                        oldFamily.Name = newFamilyName;

                        var fsIds = oldFamily.GetFamilySymbolIds();

                        foreach (var fsId in fsIds.ToList())
                        {
                            var symbol = doc.GetElement(fsId) as FamilySymbol;
                            symbol.Name = newFamilyName;
                        }

                    }
                    catch (Exception ex)
					{
						Logger.LogException(ex);
					}

					t.Commit();
				}
			});
		}

		private int GetNumberOfPipesInSelection(List<Element> elements)
		{
			var numberOfEdgePipes = 0;
			foreach (var selectedElement in elements)
			{
				var elementCategory = selectedElement.Category;
				if (elementCategory.Id == Category.GetCategory(selectedElement.Document, BuiltInCategory.OST_PipeCurves).Id ||
					elementCategory.Id == Category.GetCategory(selectedElement.Document, BuiltInCategory.OST_Conduit).Id)
				{
					numberOfEdgePipes++;
				}
			}
			return numberOfEdgePipes;
		}

		private Dictionary<string, string> GetParamsFromElement(Element element)
		{
			var elementCategory = element.Category;
			if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_PipeCurves).Id)
			{
				// From imperial to imperial
				var pipeElement = element as Pipe;
				var insulationParam = pipeElement.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
				var pipeAndInsulationMap = new Dictionary<string, string>
				{
					{ "pipeDiameter", UnitConversion.FeetToInchString(pipeElement.Diameter) }
				};

				if (insulationParam != null)
				{
					pipeAndInsulationMap.Add("pipeAndConduitInsulationThickness", UnitConversion.FeetToInchString(insulationParam.AsDouble()));
				}

				return pipeAndInsulationMap;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_Conduit).Id)
			{
				// From imperial to imperial
				var conduitElement = element as Conduit;
				return new Dictionary<string, string>
				{
					{ "pipeDiameter", UnitConversion.FeetToInchString(conduitElement.Diameter) }
				};
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_DuctCurves).Id)
			{
				var ductElement = element as Duct;
				return new Dictionary<string, string>
				{
					{ "ductWidth", UnitConversion.FeetToInchString(ductElement.Width) },
					{ "ductHeight", UnitConversion.FeetToInchString(ductElement.Height) }
				};
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_CableTray).Id)
			{
				var cableTray = element as CableTray;
				var cableTrayType = "cchannel";
				if (cableTray.LookupParameter("Rung") != null || cableTray.LookupParameter("Rung Space") != null)
				{
					cableTrayType = "ibeam";
				}
				else if (cableTray.Name.ToLower().Contains("wire"))
				{
					if (cableTray.Name.ToLower().Contains("mesh") || cableTray.Name.ToLower().Contains("basket"))
						cableTrayType = "wire";
				}


				return new Dictionary<string, string>
				{
					{ "trayWidth", UnitConversion.FeetToInchString(cableTray.Width) },
					{ "cableTrayType", cableTrayType }
				};
			}

			return new Dictionary<string, string>();
		}

		private double GetChannelLengthFromElement(Element element)
        {
			var elementCategory = element.Category;
			if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_PipeCurves).Id)
			{
				var pipeElement = element as Pipe;
				var insulationParam = pipeElement.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
				// Revit lengths are in feet; multiplying by 12 gives inches, and insulation counts
				// once on each side.
				double overallWidth = pipeElement.Diameter * 12;
				if (insulationParam != null)
				{
					overallWidth += ((insulationParam.AsDouble() * 12) * 2);
				}

				return overallWidth;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_Conduit).Id)
			{
				var conduitElement = element as Conduit;
				return conduitElement.Diameter * 12;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_DuctCurves).Id)
			{
				var ductElement = element as Duct;
				return ductElement.Width * 12;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_CableTray).Id)
			{
				var cableTray = element as CableTray;
				var cableTrayType = "cchannel";
				if (cableTray.LookupParameter("Rung") != null || cableTray.LookupParameter("Rung Space") != null)
				{
					cableTrayType = "ibeam";
				}

				// Ladder-type trays, the ones with rung parameters, get 10 in; all other trays get
				// 12 in. The result is in inches.
				return cableTrayType == "cchannel" ? (cableTray.Width * 12) + 12 : (cableTray.Width * 12) + 10;
			}

			// 22 in is the fallback used for categories that are not recognised.
			return 22;
		}

		private string GetHangerTypeFromElement(Element element)
		{
			var elementCategory = element.Category;
			if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_PipeCurves).Id ||
				elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_Conduit).Id)
			{
				return "PIPE_AND_CONDUIT";
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_DuctCurves).Id)
			{
				return "DUCT";
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_CableTray).Id)
			{
				return "CABLE_TRAY";
			}

			// Now a custom universal Trapeze/Cooper hanger
			return "CUSTOM_TRAPEZE";
		}

		// Gets groups of tiers - ordered dictinary where element height is key (or height of bounding
		// box for elements like ducts) and values are tier groups.
		// The bigger group contains bigger height
		// Example: There are 9 pipes next to each other and 3 pipes under them - this returns ascending
		// dictionary with 9 height entries with values being pipes and
		// 3 height entries with values being pipes
		private SortedDictionary<double, List<Element>> GetHeightGroups(IEnumerable<Element> elements)
		{
			IEnumerable<Curve> allCurves = elements.Select(el => (el.Location as LocationCurve).Curve);

			var middlePoint = (allCurves.FirstOrDefault().GetEndPoint(0) + allCurves.FirstOrDefault().GetEndPoint(1)) / 2;

			// Elevations are rounded to two decimal feet before grouping. Groups whose heights lie
			// within maxHeightDifferenceForSystemElements (0.25 ft, about 3 in) of an existing
			// tier are merged into it.
			var heightGroups = elements.GroupBy(el => Math.Round((el.Location as LocationCurve).Curve.Project(middlePoint).XYZPoint.Z, 2))
				.ToDictionary(group => group.Key, group => group.ToList());

			Dictionary<double, List<Element>> finalTierDictionary = new Dictionary<double, List<Element>>();

			// List for checked height groups
			List<double> checkedHeights = new List<double>();

			foreach (var heightGroup in heightGroups)
			{
				// If this height is not on the list yet - it must be considered a tier
				if (!checkedHeights.Contains(heightGroup.Key))
				{
					// Check all so far derived tiers
					var heightDiff = finalTierDictionary.Keys.ToList().OrderBy(h => Math.Abs(heightGroup.Key - h)).ToList();
					var diff = Math.Abs((heightDiff.Count > 0 ? heightDiff.First() : 0) - heightGroup.Key);
					if (heightDiff.Count() == 0 || diff > maxHeightDifferenceForSystemElements)
					{
						finalTierDictionary.Add(heightGroup.Key, heightGroup.Value);
					}
					else
					{
						finalTierDictionary[heightDiff.First()].AddRange(heightGroup.Value);
					}

					checkedHeights.Add(heightGroup.Key);
				}
			}

			// Key each tier by its lowest point
			var finalGroups = new Dictionary<double, List<Element>>();

			// Each tier is re-keyed by its lowest point, which is the centreline minus half the
			// element height. Two tiers with the same bottom would make Add throw.
			foreach (var tier in finalTierDictionary)
			{
				var bottomTierHeight = GetElementGroupMinZ(tier.Value);
				finalGroups.Add(bottomTierHeight, tier.Value);
			}

			// Order elements based on their height
			return new SortedDictionary<double, List<Element>>(finalGroups);
		}

		private List<double> GetChannelHeights(SortedDictionary<double, List<Element>> heightGroups)
        {
			var activeView = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.ActiveView;
			List<double> allHeights = new List<double>();


			// Each entry is the gap between adjacent tier bottoms. A 0 is appended and the list
			// reversed, so the 0 comes first, then the gaps from the top tier downward.
			for (int i = 1; i < heightGroups.Count; i++)
			{
				var heightDifference = Math.Abs(heightGroups.ElementAt(i).Key - heightGroups.ElementAt(i - 1).Key);
				allHeights.Add(heightDifference);
			}

			// Add 0 for first height
			allHeights.Add(0);

			allHeights.Reverse();

            return allHeights;
		}

		/// <summary>
		/// This method will open the hanger options window and configure its model to reflect whether or not
		/// the user was in the "edit" state - which affects what's allowed to be changed.
		/// </summary>
		/// <param name="item">The hanger to edit.</param>
		private void EditHanger(HangerItem item)
		{
			if (SelectedItem != item)
				SelectedItem = item;

			hangerEditing.Activate(item.Name);

			OpenCustomizationOptions();
		}

		private void PlaceSingleFamily(HangerItem item)
        {
			optionsWindow.Close();

			AddinDataProperties.GetAddinDataProperties().RvtTask.Run(uiapp =>
			{
				var doc = uiapp.ActiveUIDocument.Document;

				using (Transaction t = new Transaction(uiapp.ActiveUIDocument.Document, "Load Hanger Family"))
				{
					t.Start();
					// Should load a new family, or an existing one, without duplicating again. We should not need to worry about loading
					// a family and its type multiple times.
					uiapp.ActiveUIDocument.Document.LoadFamilyWithUIUnfreeze(item.FileName, new OverwriteAllFamilyLoadOptions(), out Family family);

					// Two types of the same name will be loaded: default family, but with path and non-default family
					// (pastes them), but has different family name - currently only one type per family is loaded
					if (family == null)
						family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x => x.Name.Equals(item.Name));

					var symbols = family.GetFamilySymbolIds().Select(x => doc.GetElement(x) as FamilySymbol).ToList();
					// The type named after its family is preferred, falling back to the first
					// type.
					FamilySymbol familySymbol = symbols.Find(x => x.Name.Equals(x.FamilyName)) ?? symbols.FirstOrDefault();

					familySymbol.Activate();

					t.Commit();

					// Placement is prompted only after the commit, because the symbol has to be
					// active in a committed state.
					uiapp.ActiveUIDocument.PromptForFamilyInstancePlacement(familySymbol);
				}
			});
		}
		private void PlaceFamiliesInSeries(HangerItem item)
		{
			optionsWindow.Close();

			AddinDataProperties.GetAddinDataProperties().RvtTask.Run(uiapp =>
			{
				var doc = uiapp.ActiveUIDocument.Document;

				var selectedElementIds = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Selection.GetElementIds().ToList();
				if (selectedElementIds.Count == 0) return;
				var elementsInSelection = selectedElementIds.Select(id => doc.GetElement(id)).ToList();

				var selection = elementsInSelection.Where(el => GetHangerTypeFromElement(el) != "CUSTOM_TRAPEZE").ToList();

				var family = LoadHangerFamily(uiapp, item);

				var maxChannelLength = GetMaxChannelLengthFromFamily(family);

				var conduitRuns = ConduitHelper.CreateConduitRuns(elementsInSelection, _hangerOptionsViewModel.AutoSelectRun, maxChannelLength);

				var conduitElements = GetConduitRunElements(conduitRuns);

				var conduitElementsDictionary = GetAlignedElements(conduitElements, maxChannelLength);

				// Numbering is reset once per batch, before any series is placed; all series share
				// the running counter.
				ResetUniqueID(doc, item);

				if (_hangerOptionsViewModel.AutoGroupHangers)
				{
					foreach (var conduitGroup in conduitElementsDictionary.Values)
					{
						PlaceHangerSeries(uiapp, conduitGroup, item);
					}
				}
				else
				{
					// Without grouping, every conduit gets its own series, taken run by run in
					// order.
					foreach (var conduitClump in conduitRuns.SelectMany(run => run.OrderedConduits).Select(conduit => new List<ConduitElement> { conduit }).ToList())
					{
						PlaceHangerSeries(uiapp, conduitClump, item);
					}
				}

			});
		}

		private double GetMaxChannelLengthFromFamily(Family family)
        {
			var symbolId = family.GetFamilySymbolIds().FirstOrDefault();
			var symbolParameters = family.Document.GetElement(symbolId).GetOrderedParameters();
			// The largest value among any length-type parameters is used as the reach for
			// grouping. Max throws when the type has none of them.
			return symbolParameters.Where(param => (param.Definition.Name.Contains("Channel Length") || param.Definition.Name.Contains("Rack Length") || param.Definition.Name.Contains("Overall Length"))).Select(param => param.AsDouble()).Max();
        }

		private List<ConduitElement> GetConduitRunElements(List<ConduitRun> conduitRuns)
        {
			var maxRunCount = conduitRuns.Select(cRun => cRun.OrderedConduits.Count).Max();
			var conduitElements = new List<ConduitElement>();

			// Conduits are interleaved: the first of every run, then the second of every run, and
			// so on, which places elements at the same position next to each other.
			for (var i = 0; i < maxRunCount; i++)
            {
				conduitRuns.ForEach(cRun => {
					if(cRun.OrderedConduits.Count > i)
                    {
						conduitElements.Add(cRun.OrderedConduits[i]);
                    }
                });
            }
			return conduitElements;
		}

		private Family LoadHangerFamily(UIApplication uiapp, HangerItem item)
        {
			var doc = uiapp.ActiveUIDocument.Document;
			Family family = null;

			using (Transaction t = new Transaction(doc, "Load hanger family"))
			{
				t.Start();

				uiapp.ActiveUIDocument.Document.LoadFamilyWithUIUnfreeze(item.FileName, new OverwriteAllFamilyLoadOptions(), out family);

				// Two types of the same name will be loaded: default family, but with path and non-default family
				// (pastes them), but has different family name - currently only one type per family is loaded
				if (family == null)
					family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x => x.Name.Equals(item.Name));

				t.Commit();
			}

			return family;
		}

		private void PlaceHangerSeries(UIApplication uiapp, List<ConduitElement> conduitElements, HangerItem item)
		{
			var conduitsInSelection = conduitElements.Select(conduit => conduit.Conduit);

			var attachmentData = _hangerOptionsViewModel.GetAttachmentData();

			var doc = uiapp.ActiveUIDocument.Document;

			Curve middleCurve = conduitElements.First().Curve;

			// More than 1 element is present
			if (conduitElements.Count > 1)
			{
				middleCurve = GetMiddleCurveFromConduitElements(conduitElements);
			}

			// The only exception is when all hangers are at the same height
			if (!CheckIfSameHeightLevels(conduitsInSelection))
			{
				middleCurve = this.GetMultitierHangerSeriesGoalPosition(conduitElements);
			}


			var hangerType = "Unknown";

			// Start from first beginning and end
			middleCurve = GeometryHelper.ExtendCurve(middleCurve, -1, 0);

			var startingPoint = middleCurve.GetEndPoint(0);
			var endPoint = middleCurve.GetEndPoint(1);
			// The angle to the X axis is unsigned, so the direction check below decides between
			// the two possible orientations.
			var standardHangerRotation = (endPoint - startingPoint).AngleTo(XYZ.BasisX);

			var elementHeight = GetElementHeight(conduitsInSelection.FirstOrDefault());
			var addedHeight = 0.0d;
			var startOffset = _hangerOptionsViewModel.GetValues()[4];


			// Checks for direction
            if (((Line)middleCurve).Direction.Y < 0)
			{
				standardHangerRotation = (startingPoint - endPoint).AngleTo(XYZ.BasisX);
			}

			var distancePerfamilyInFeet = _hangerOptionsViewModel.GetValues()[0];

			var lengthMinusStartOffset = middleCurve.Length - startOffset;
			// Number of full spacings that fit after the start offset. Example: a 10.5 ft run, 0.5
			// ft offset and 2 ft spacing gives floor(10 / 2) = 5 hangers, with nothing left over
			// for an extra one.
			var countOfHangersPerRun = (int)Math.Floor(lengthMinusStartOffset / distancePerfamilyInFeet);
			var lengthOfHangersPerRun = countOfHangersPerRun * distancePerfamilyInFeet;

			// If the remaining run is at least 1 ft, we add a hanger
			if(lengthMinusStartOffset - lengthOfHangersPerRun >= 1)
            {
				countOfHangersPerRun++;
            }


			List<FamilyInstance> placedHangers = new List<FamilyInstance>();

			using (TransactionGroup tg = new TransactionGroup(uiapp.ActiveUIDocument.Document, "Place hangers in series"))
			{
				tg.Start();

				using (Transaction t = new Transaction(uiapp.ActiveUIDocument.Document, "Place hangers"))
				{
					t.Start();

					var loadedFamily = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x => x.Name.Equals(item.Name));
					if (loadedFamily == null)
						doc.LoadFamilyWithUIUnfreeze(item.FileName, new OverwriteAllFamilyLoadOptions(), out loadedFamily);

					var symbols = loadedFamily.GetFamilySymbolIds().Select(x => doc.GetElement(x) as FamilySymbol).ToList();
					FamilySymbol familySymbol = symbols.Find(x => x.Name.Equals(x.FamilyName)) ?? symbols.FirstOrDefault();
					if (familySymbol.LookupParameter("Channel Height") != null)
					{
						addedHeight = familySymbol.LookupParameter("Channel Height").AsDouble();

					}

					// When both parameters exist, the Row 4 channel height wins because it is read
					// last.
					if (familySymbol.LookupParameter("Channel Height Row 4") != null)
					{
						addedHeight = familySymbol.LookupParameter("Channel Height Row 4").AsDouble();

					}

					if (familySymbol.LookupParameter("Hanger Type") != null)
					{
						hangerType = familySymbol.LookupParameter("Hanger Type").AsString();

					}

					familySymbol.Activate();

					// Committing between steps lets the activated symbol and the placed instances
					// regenerate before the next step reads their locations and parameters; the
					// TransactionGroup assimilates all three commits into one undo entry.
					t.Commit();
					t.Start();


					for (int i = 0; i < countOfHangersPerRun; i++)
					{
						var rotation = standardHangerRotation;
						var familyInstance = doc.Create.NewFamilyInstance(startingPoint, familySymbol, StructuralType.NonStructural);
						placedHangers.Add(familyInstance);

						// If it is a rack type, it should be rotated 90 more degree
						var curLocation = (familyInstance.Location as LocationPoint).Point;

						// Move the instance to the starting point if it was placed elsewhere
						if (curLocation != startingPoint)
						{
							var diff = startingPoint - curLocation;
							ElementTransformUtils.MoveElement(doc, familyInstance.Id, diff);
						}

						if (familyInstance.Symbol.LookupParameter("Rack Length") != null)
						{
							rotation += (Math.PI / 2);
						}

						// The rotation axis uses curLocation, the point read before the move to
						// startingPoint, so a corrected instance is rotated about its original
						// spot rather than its new one.
						ElementTransformUtils.RotateElement(doc, familyInstance.Id, Line.CreateBound(curLocation, curLocation.Add(XYZ.BasisZ)), rotation);

						startingPoint += ((Line)middleCurve).Direction.Multiply(distancePerfamilyInFeet);
					}
					t.Commit();
					t.Start();

					for (int i = 0; i < placedHangers.Count(); i++)
					{
						var famInst = placedHangers[i];
						var channelParam = famInst.Symbol.LookupParameter("Channel Length") ??
							(famInst.Symbol.LookupParameter("Rack Length") ??
								(famInst.Symbol.LookupParameter("Channel Length Row 1") ?? famInst.Symbol.LookupParameter("Overall Length")));

						var channelSpan = channelParam.AsDouble();

						var distFromFirstMem = _hangerOptionsViewModel.GetValues()[1];
						var distFromSecondMem = _hangerOptionsViewModel.GetValues()[2];
						// 1/48 ft is a quarter inch of clearance added below the element on top of
						// the user's height offset.
						var heightOffset = (_hangerOptionsViewModel.GetValues()[3]) + (1 / 48d);

						// Move from starting point to middle
						var horizontalMove = ((Line)middleCurve).Direction.Normalize();
						var zAxis = new XYZ(0, 0, 1);
						horizontalMove = horizontalMove.CrossProduct(zAxis);
						// The horizontal shift always points toward positive X, so every hanger in
						// a run is shifted to the same side whatever the run's direction.
						if (horizontalMove.X < 0)
							horizontalMove = horizontalMove.Negate();

						horizontalMove = new XYZ(horizontalMove.X, horizontalMove.Y, 0).Normalize();

						// extend channel offset for fiberglass hangers
						var addedOffsetForOversize = GetChannelExtensionOffset(familySymbol);

						// The shift is half the channel length plus half the difference between
						// the two extensions, which centres an asymmetrically extended channel
						// under the run.
						var locOffset = (channelSpan / 2) + addedOffsetForOversize;
						var locationMoveMembers = horizontalMove.Multiply(locOffset);
						ElementTransformUtils.MoveElement(doc, famInst.Id, locationMoveMembers);

						// Move distance from first member

						// New formula for imperial due to added height for horizontal pipe - for multiple tiers as well
						if (hangerType != "Custom Trapeze")
						{
							heightOffset += (elementHeight / 2) + addedHeight;
						}

						locationMoveMembers = new XYZ(distFromFirstMem, distFromSecondMem, -(heightOffset));
						ElementTransformUtils.MoveElement(doc, famInst.Id, locationMoveMembers);

						// And for second tier for fiberglass
						if (hangerType == "Custom Trapeze")
						{
							heightOffset += (addedHeight);
							locationMoveMembers = new XYZ(0, 0, -addedHeight);
							ElementTransformUtils.MoveElement(doc, famInst.Id, locationMoveMembers);
						}
					
						if (startOffset != 0d)
						{
							// Move by the start offset along the run
							locationMoveMembers = ((Line)middleCurve).Direction.Multiply(startOffset);
							ElementTransformUtils.MoveElement(doc, famInst.Id, locationMoveMembers);
						}

						if (famInst.Symbol.LookupParameter("Rack Length") != null)
						{
							// Rack families are dropped a further 3 ft after being turned 90
							// degrees at placement.
							locationMoveMembers = new XYZ(0, 0, -3);
							ElementTransformUtils.MoveElement(doc, famInst.Id, locationMoveMembers);
						}

						// Set ELs
						if (attachmentData.Name != "None")
						{
							SetRodLengths(famInst, attachmentData);
						}

						// Set ID
						SetUniqueId(famInst);
					}
					t.Commit();

				}
				tg.Assimilate();
			}
		}

		private Curve GetMiddleCurveFromElements(IEnumerable<Element> elements)
        {
			IEnumerable<Curve> allCurves = elements.Select(el => (el.Location as LocationCurve).Curve);
			return GetMiddleCurve(allCurves);
		}

		private Curve GetMiddleCurveFromConduitElements(IEnumerable<ConduitElement> conduitElements)
		{
			IEnumerable<Curve> allCurves = conduitElements.Select(el => el.Curve);
			return GetMiddleCurve(allCurves);
		}

		private Curve GetMiddleCurve(IEnumerable<Curve> curves)
        {
			var firstAndLast = GetCommonCurve(curves.ToList());
			var middlePoint = (firstAndLast.GetEndPoint(0) + firstAndLast.GetEndPoint(1)) / 2;

			var allPoints = curves.Select(crv => crv.Project(middlePoint).XYZPoint);

			var lengthOnX = allPoints.Select(p => p.X).Max() - allPoints.Select(p => p.X).Min();
			var lenghtOnY = allPoints.Select(p => p.Y).Max() - allPoints.Select(p => p.Y).Min();

			// Points are sorted along whichever plan axis they spread over most, so the first and
			// last are the outermost elements across the run.
			if (lengthOnX < lenghtOnY)
			{
				allPoints = allPoints.OrderBy(p => p.Y);
			}
			else
			{
				allPoints = allPoints.OrderBy(p => p.X);
			}

			var first = allPoints.FirstOrDefault();
			var last = allPoints.LastOrDefault();

			var middlePt = (first + last) / 2;

			var length = firstAndLast.Length;

			// Recreates the curve almost already there
			// Offset could be done either way since there's no difference in height

			var startFirstMiddle = (middlePt - ((((Line)firstAndLast).Direction * length) / 2));
			var endFirstMiddle = (middlePt + ((((Line)firstAndLast).Direction * length) / 2));

			return Line.CreateBound(startFirstMiddle, endFirstMiddle);
		}
		private void ResetUniqueID(Document doc, HangerItem item)
        {
			var fis = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
				.Where(fi => fi.Symbol.Name == item.Name);

			if(fis.Count() == 0)
            {
				hangerId = 1;
				return;
            }


			List<int> existingIds = new List<int>();
			foreach (var parameter in fis.Select(fi => fi.LookupParameter("TELVINO ID")))
			{
				if (parameter != null)
				{
					// Make sure that hanger is TelviNo, so not other company etc.
					var currentId = parameter.AsString()?.Split('-').LastOrDefault();
					if (int.TryParse(currentId, out int resultId))
						existingIds.Add(resultId);
				}
			}

			existingIds.Sort();
			// An empty list yields 0, so numbering restarts at 1; otherwise it continues after the
			// highest trailing number found.
			hangerId = existingIds.LastOrDefault() + 1;
        }

		/// <summary>
		/// Sets unique ID for every family instance. It's in one format - ATKR - hanger type - incremental counter
		/// </summary>
		/// <param name="familyInstance"></param>
		private void SetUniqueId(FamilyInstance familyInstance)
		{
			var param = familyInstance.LookupParameter("TELVINO ID");
			if (param == null)
				return;

			string id = $"ATKR-{familyInstance.Symbol.Name}-{hangerId}";

			try
			{
				param.Set(id);
				// The counter only advances after a successful Set, so a failed write does not
				// consume an ID.
				hangerId++;
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		// Gets offset when channel is fiberglass and has extension on both sides of channel
		private double GetChannelExtensionOffset(FamilySymbol symbol)
		{
			// All is in imperial
			double addedChannelExtensionL = 0;
			double addedChannelExtensionR = 0;
			if (symbol.LookupParameter("Channel Ext_1") != null)
			{
				addedChannelExtensionL = symbol.LookupParameter("Channel Ext_1").AsDouble();
			}
			else if (symbol.LookupParameter("Channel Ext_1 Row 1") != null)
			{
				addedChannelExtensionL = symbol.LookupParameter("Channel Ext_1 Row 1").AsDouble();
			}

			if (symbol.LookupParameter("Channel Ext_2") != null)
			{
				addedChannelExtensionR = symbol.LookupParameter("Channel Ext_2").AsDouble();
			}
			else if (symbol.LookupParameter("Channel Ext_2 Row 1") != null)
			{
				addedChannelExtensionR = symbol.LookupParameter("Channel Ext_2 Row 1").AsDouble();
			}

			// Half the left extension minus half the right extension. Example: 4 in and 2 in give
			// a 1 in shift; equal extensions give 0.
			return (addedChannelExtensionL - addedChannelExtensionR) / 2;
		}

		// Gets the middle curve of all tiers, moved down to the lowest tier
		private Curve GetMultitierHangerSeriesGoalPosition(IEnumerable<ConduitElement> conduitElements)
		{
			var conduits = conduitElements.Select(conduit => conduit.Conduit);
			var heightGroups = GetHeightGroups(conduits);
			var lowestHeight = heightGroups.Keys.Min();

			GetMultiTierElementsSpan(heightGroups, out Curve middleCurve);

			// The common middle curve is dropped, or raised, so its midpoint sits at the lowest
			// tier bottom.
			var translate = Transform.CreateTranslation(new XYZ(0, 0, lowestHeight - GeometryHelper.GetMiddle(middleCurve).Z));
			return middleCurve.CreateTransformed(translate);
		}

		// Gets both edge curves of a row, offset from its middle curve by half of the width (in inches)
		private List<Curve> GetElementsEdgeCurves(List<Element> elements, double width, Curve middleCurve = null)
		{
			var edgeCurves = new List<Curve>();

			if (GetHangerTypeFromElement(elements.FirstOrDefault()) == "PIPE_AND_CONDUIT")
			{
				if (middleCurve == null)
					width = GetPipesRowWidth(elements.Select(el => el.Id).ToList(), out middleCurve);
			}
			else if (elements.Count > 1)
			{
				MessageBox.Show("Multiple Elements of Category different than Pipe or Conduit are not allowed in one row");
				return edgeCurves;
			}

			if (middleCurve == null)
				middleCurve = (elements.FirstOrDefault().Location as LocationCurve).Curve;

			var perpendicular = GeometryHelper.GetPerpendicular(middleCurve);
			// Width arrives in inches and is converted to feet here; the curves are offset by half
			// of it to each side.
			width /= 12;

			var translateLeft = Transform.CreateTranslation(perpendicular * width / 2);
			var translateRight = Transform.CreateTranslation(-perpendicular * width / 2);

			edgeCurves.Add(middleCurve.CreateTransformed(translateLeft));
			edgeCurves.Add(middleCurve.CreateTransformed(translateRight));

			return edgeCurves;
		}

		// Gets the span of all tiers and their common middle curve
		private double GetMultiTierElementsSpan(SortedDictionary<double, List<Element>> heightGroups, out Curve middleCurve)
		{
			var edgeCurves = new List<Curve>();
			middleCurve = (heightGroups.Values.FirstOrDefault().FirstOrDefault().Location as LocationCurve).Curve;

			foreach (var tier in heightGroups)
			{
				double channelSpan = 22;
				var tierTypes = tier.Value.Select(el => GetHangerTypeFromElement(el));

				if (tierTypes.Distinct().Count() > 1)
				{
					MessageBox.Show("Elements of different Category are not allowed in one row");
					return 0;
				}

				if (tierTypes.Contains("CABLE_TRAY"))
				{
					var cableTray = tier.Value.Find(el => GetHangerTypeFromElement(el) == "CABLE_TRAY");
					channelSpan = GetChannelLengthFromElement(cableTray);
					edgeCurves.AddRange(GetElementsEdgeCurves(tier.Value, channelSpan));
				}
				else if (tierTypes.Contains("PIPE_AND_CONDUIT"))
				{
					// 4 in of margin is added to the pipe row width. Cable trays already carry
					// their own margin from GetChannelLengthFromElement.
					channelSpan = GetPipesRowWidth(tier.Value.Select(el => el.Id).ToList(), out Curve pipesMiddleCurve) + 4;
					edgeCurves.AddRange(GetElementsEdgeCurves(tier.Value, channelSpan, pipesMiddleCurve));
				}
				else
				{
					channelSpan = GetChannelLengthFromElement(tier.Value.FirstOrDefault()) + 4;
					edgeCurves.AddRange(GetElementsEdgeCurves(tier.Value, channelSpan));
				}
			}

			middleCurve = GetMiddleCurve(edgeCurves);
			GeometryHelper.GetFurthestCurves2D(edgeCurves, out double span);

			return span;
		}

		// Gets the hanger browser parameters for a multi-tier selection
		private Dictionary<string, string> GetMultiTierData(List<Element> elements)
		{
			var heightGroups = GetHeightGroups(elements);
			double rowsCount = heightGroups.Count;
			var channelHeights = GetChannelHeights(heightGroups);
			var channelSpan = GetMultiTierElementsSpan(heightGroups, out Curve middleCurve);

			var parameters = new Dictionary<string, string>();
			parameters.Add("channelSpan", UnitConversion.FeetToInchString(channelSpan));
			parameters.Add("rowsCount", rowsCount.ToString());

			// Index 0 holds the leading 0, so channelPosition numbering starts from the first real
			// gap.
			for (int i = 1; i < channelHeights.Count(); i++)
			{
				parameters.Add($"channelPosition{i}", UnitConversion.FeetToInchString(channelHeights[i]));
			}

			return parameters;
		}

		private Dictionary<int, List<ConduitElement>> GetAlignedElements(List<ConduitElement> conduitElements, double channelLength)
		{
			return this.GetAlignedElementsBase(conduitElements,
				conduitElement => conduitElement.Curve,
				conduitElement => conduitElement.Start,
				conduitElement => conduitElement.End,
				conduitElement => conduitElement.Middle,
				channelLength);
		}

		private Dictionary<int, List<Element>> GetAlignedElements(List<Element> elements)
		{
			return this.GetAlignedElementsBase(elements,
				element => ((LocationCurve)element.Location).Curve,
				element => ((LocationCurve)element.Location).Curve.GetEndPoint(0),
				element => ((LocationCurve)element.Location).Curve.GetEndPoint(1),
				element => GeometryHelper.GetMiddle(((LocationCurve)element.Location).Curve),
				0);
		}

		// Groups parallel elements that are next to each other and orders the groups by distance
		private Dictionary<int, List<T>> GetAlignedElementsBase<T>(List<T> elements, Func<T, Curve> getCurve, Func<T, XYZ> getStart, Func<T, XYZ> getEnd, Func<T, XYZ> getMiddle, double channelLength = 0)
		{
			var elementsWithCurve = elements.Where(element => getCurve(element) != null);

			var parallelGroups = GetParallelElements(getStart, getEnd, elementsWithCurve, out int index);
			var alignedGroups = GroupAlignedElementsRecursive(parallelGroups, channelLength, ref index, getCurve, getStart, getEnd, getMiddle, true);

			return GetOrderedGroups(getMiddle, alignedGroups);
		}

		// Orders groups so each next group is the closest one to the previous group
		private static Dictionary<int, List<T>> GetOrderedGroups<T>(Func<T, XYZ> getMiddle, Dictionary<int, List<T>> alignedGroups)
		{
			int index = 0;
			var orderedGroups = new Dictionary<int, List<T>>();

			if (alignedGroups.Any())
			{
				// The group under key 0 seeds the chain. Each later group is the one whose average
				// middle point is nearest to the group placed just before it.
				orderedGroups.Add(index, alignedGroups[0]);
				alignedGroups.Remove(0);

				while (alignedGroups.Any())
				{
					var referenceGroupAveragePoint = GeometryHelper.CalculateAveragePoint(orderedGroups[index].Select(element => getMiddle(element)).ToList());

					var closestGroup = alignedGroups
						.OrderBy(group => GeometryHelper.CalculateAveragePoint(group.Value.Select(element => getMiddle(element)).ToList()).DistanceTo(referenceGroupAveragePoint))
						.First();

					alignedGroups.Remove(closestGroup.Key);
					index++;
					orderedGroups.Add(index, closestGroup.Value);
				}
			}

			return orderedGroups;
		}

		// Splits groups until all elements in each group are matched to each other
		private static Dictionary<int, List<T>> GroupAlignedElementsRecursive<T>(Dictionary<int, List<T>> groups, double channelLength, ref int index, Func<T, Curve> getCurve, Func<T, XYZ> getStart, Func<T, XYZ> getEnd, Func<T, XYZ> getMiddle, bool initialRun = true)
		{
			var newGroups = new List<List<T>>();

			if (initialRun)
			{
				foreach (var group in groups)
				{
					var newGroup = GetUnmatchedElements(group.Value, getCurve, getStart, getEnd, getMiddle, channelLength);
					if (newGroup.Count > 0)
					{
						group.Value.RemoveAll(el => newGroup.Contains(el));
						var matchedElements = GetElementsMatchedTo(newGroup[0], group.Value, getCurve, getStart, getEnd, getMiddle, channelLength);
						newGroup.AddRange(matchedElements);
						newGroups.Add(newGroup);
					}
				}
			}
			else
			{
				var newGroup = GetUnmatchedElements(groups[index], getCurve, getStart, getEnd, getMiddle, channelLength);
				if (newGroup.Count > 0)
				{
					groups[index].RemoveAll(el => newGroup.Contains(el));
					var matchedElements = GetElementsMatchedTo(newGroup[0], groups[index], getCurve, getStart, getEnd, getMiddle, channelLength);
					newGroup.AddRange(matchedElements);
					newGroups.Add(newGroup);
				}
			}

			foreach (var addedGroup in newGroups)
			{
				index++;
				// Each added group recurses again. The counter caps the total number of groups at
				// 1000, and an empty result then means grouping was abandoned.
				if (index > 1000)
				{
					Logger.LogException(new Exception("Aligning loop has been broken to avoid stack overflow exception"));
					return new Dictionary<int, List<T>>();
				}

				groups.Add(index, addedGroup);
				groups = GroupAlignedElementsRecursive(groups, channelLength, ref index, getCurve, getStart, getEnd, getMiddle, false);
			}

			return groups;
		}

		private static List<T> GetElementsMatchedTo<T>(T referenceElement, List<T> group, Func<T, Curve> getCurve, Func<T, XYZ> getStart, Func<T, XYZ> getEnd, Func<T, XYZ> getMiddle, double channelLength)
		{
			return group.Where(element => IsMatchedTo(referenceElement, element, getCurve, getStart, getEnd, getMiddle, channelLength)
				|| IsMatchedTo(element, referenceElement, getCurve, getStart, getEnd, getMiddle, channelLength)).ToList();
		}

		// Gets the biggest list of elements not matched to one of the group's elements
		private static List<T> GetUnmatchedElements<T>(List<T> group, Func<T, Curve> getCurve, Func<T, XYZ> getStart, Func<T, XYZ> getEnd, Func<T, XYZ> getMiddle, double channelLength)
		{
			if (!group.Any())
				return new List<T>();

			var unmatchedLists = new List<T>[group.Count];

			for (int i = 0; i < unmatchedLists.Length; i++)
			{
				// An element is unmatched only when neither side matches the other, because
				// IsMatchedTo is not symmetric.
				unmatchedLists[i] = group.Where(element => !IsMatchedTo(group[i], element, getCurve, getStart, getEnd, getMiddle, channelLength)
					&& !IsMatchedTo(element, group[i], getCurve, getStart, getEnd, getMiddle, channelLength)).ToList();
			}

			// The largest unmatched list wins; ties go to the element that comes first.
			return unmatchedLists.Select((list, index) => new { List = list, Index = index })
				.OrderByDescending(x => x.List.Count)
				.ThenBy(x => x.Index)
				.First().List;
		}

		// Checks if the reference element overlaps the checked element and is close enough to it
		private static bool IsMatchedTo<T>(T referenceElement, T checkedElement, Func<T, Curve> getCurve, Func<T, XYZ> getStart, Func<T, XYZ> getEnd, Func<T, XYZ> getMiddle, double channelLength)
		{
			// An element always matches itself, which keeps it inside its own matched and
			// unmatched groups.
			if (referenceElement.Equals(checkedElement))
				return true;

			var start = getStart(referenceElement);
			var end = getEnd(referenceElement);
			var middle = getMiddle(referenceElement);
			var checkedCurve = getCurve(checkedElement);

			var projectedStart = checkedCurve.Project(start);
			var projectedEnd = checkedCurve.Project(end);
			var projectedMiddle = checkedCurve.Project(middle);

			double minOverlap = 0.5;
			// The reference ends are projected onto the checked curve. They must land at least 0.5
			// ft apart, otherwise the two runs barely share any length.
			bool isOverlapping = projectedStart.XYZPoint.DistanceTo(projectedEnd.XYZPoint) >= minOverlap;

			// The default reach of 22 ft is used when no channel length is given; otherwise the
			// channel length plus 0.05 ft of tolerance is allowed between the two middles in plan.
			double maxDistance = channelLength == 0 ? 22 : channelLength + 0.05;
			bool isClose = new XYZ(projectedMiddle.XYZPoint.X, projectedMiddle.XYZPoint.Y, 0).DistanceTo(new XYZ(middle.X, middle.Y, 0)) < maxDistance;

			return isOverlapping & isClose;
		}

		// Groups elements that are parallel to each other
		private static Dictionary<int, List<T>> GetParallelElements<T>(Func<T, XYZ> getStart, Func<T, XYZ> getEnd, IEnumerable<T> elementsWithCurve, out int index)
		{
			index = 0;
			var parallelGroups = new Dictionary<int, List<T>>();

			if (!elementsWithCurve.Any())
				return parallelGroups;

			foreach (var element in elementsWithCurve)
			{
				// An element already placed in any group is skipped, so every element ends up in
				// exactly one parallel group.
				if (parallelGroups.Values.SelectMany(values => values).ToList().Contains(element))
					continue;

				parallelGroups.Add(index, new List<T>() { element });

				var start = getStart(element);
				var direction = (getEnd(element) - start).Normalize();

				foreach (var otherElement in elementsWithCurve)
				{
					if (parallelGroups.Values.SelectMany(values => values).ToList().Contains(otherElement))
						continue;

					var otherStart = getStart(otherElement);
					// Passing true presumably lets opposite directions count as parallel, so runs
					// drawn in reverse join the same group; the tolerance is 0.0005.
					if (GeometryHelper.AreVectorsParallel((getEnd(otherElement) - otherStart).Normalize(), direction, 0.0005, true))
					{
						parallelGroups[index].Add(otherElement);
					}
				}

				index++;
			}

			return parallelGroups;
		}

		public void OpenHangerOptions(HangerItem hangerItem)
		{
			_hangerOptionsViewModel = new HangerSeriesOptionsViewModel();
			SetDefaultHangerOptions();
			optionsWindow = new HangerSeriesOptions();
			optionsWindow.DataContext = _hangerOptionsViewModel;

			_hangerOptionsViewModel.SelectedHanger = hangerItem;
			_hangerOptionsViewModel.PlaceSeriesCommand = PlaceSeriesCommand;
			_hangerOptionsViewModel.PlaceSingleCommand = PlaceSingleFamilyInstanceCommand;
			_hangerOptionsViewModel.PlaceSeriesEnabled = CheckForSelectedSystemFamily(AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document, AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Selection.GetElementIds().ToList());
			_hangerOptionsViewModel.HangerEditCommand = HangerEditCommand;
			_hangerOptionsViewModel.HangerConfiguratorPageViewModel = this;

			optionsWindow.ShowDialog();
		}

		private bool CheckForSelectedSystemFamily(Document doc, List<ElementId> ids)
		{
			bool systemFamily = false;

			foreach (var id in ids)
			{
				var element = doc.GetElement(id);
				var hangerType = GetHangerTypeFromElement(element);

				if (!hangerType.Equals("CUSTOM_TRAPEZE"))
				{
					systemFamily = true;
					break;
				}
			}

			return systemFamily;
		}

		private void SetRodLengths(FamilyInstance fi, AttachmentOption attachmentData)
        {
			List<Parameter> rodParams = new List<Parameter>();

			var symbolParams = fi.Symbol.Parameters;

			foreach (Parameter param in symbolParams)
			{
				if (param.Definition.Name.StartsWith("Upper Rod Extension") == false)
					continue;

				rodParams.Add(param);
			}

			var instParams = fi.Parameters;

			foreach (Parameter param in instParams)
			{
				if (param.Definition.Name.StartsWith("Upper Rod Extension") == false)
					continue;

				rodParams.Add(param);
			}

			foreach (Parameter param in rodParams)
			{
				if (param.IsReadOnly)
					continue;

				var oldRod = param.AsDouble();
				var difference = GetAttachmentElevationDifference(fi, attachmentData);

				var newElevation = oldRod + difference;

				// Set extension to 0 if its below 0
				if (newElevation < 0)
					newElevation = 0;

				try
				{
					param.Set(newElevation);
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}
		}

		private double GetAttachmentElevationDifference(FamilyInstance family, AttachmentOption attachmentData)
        {
			var familyZ = GetFamilyInstanceMaxZ(family);
			var attachmentZ = familyZ;
			switch (attachmentData.Name)
            {
				case ("Nearest Structure"):
					// -1000 means that no structure was found above, and in that case the
					// instance's own top is kept.
					if (GetNearestStructureAboveMinZ(family) == -1000d)
						break;

					attachmentZ = GetNearestStructureAboveMinZ(family);
					break;

				case ("Below Level"):
					var currentLevel = (Level)attachmentData.ReferenceElement;
					attachmentZ = currentLevel.Elevation - attachmentData.OffsetInFeet;
					break;

				case ("Reference Plane"):
					var plane = (ReferencePlane)attachmentData.ReferenceElement;
					attachmentZ = plane.GetPlane().Origin.Z;
					break;
            }

			return attachmentZ - familyZ;
		}
        private double GetFamilyInstanceMaxZ(FamilyInstance fi)
        {
			var activeView = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.ActiveView;

			var currentViewDetail = activeView.DetailLevel;

			// Set detail view to fine for more accurate calculation			
			activeView.DetailLevel = ViewDetailLevel.Fine;
			var max = fi.get_BoundingBox(activeView).Max.Z;
			activeView.DetailLevel = currentViewDetail;
			return max + GetHangerOffset(fi);
        }

		// Gets the lowest point for elements of same height
		private double GetElementGroupMinZ(List<Element> elements)
        {
			return elements.Select(el =>
			{

				var curve = (el.Location as LocationCurve).Curve;

				double minZ = Math.Min(curve.GetEndPoint(0).Z, curve.GetEndPoint(1).Z);
				var elHeight = GetElementHeight(el);

				return minZ - (elHeight / 2);
            
			}).Min();
        }

		// Hanger Z component is different than origin Z (added or subtracted)
		private double GetHangerOffset(FamilyInstance fi)
        {
			var type = fi.Symbol.LookupParameter("Hanger Type");
			if (type != null && type.AsString() == "Fiberglass")
				return (-(5 / 48d));

			return 0;
		}


		// Creates a transformed solid for the given family instance.
		// It will be a rectangle that primarily extends past the top of the model.
		private Solid CreateTopExtendedBoundingBox(FamilyInstance fi)
		{
			var activeView = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.ActiveView;
			BoundingBoxXYZ boundingBox = fi.get_BoundingBox(activeView);

			// Define Bottom points
			XYZ pt1 = new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Max.Z);
			XYZ pt2 = new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Max.Z);
			XYZ pt3 = new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Max.Z);
			XYZ pt4 = new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Max.Z);

			// Create bottom lines of Bounding Box
			Line ln1 = Line.CreateBound(pt1, pt2);
			Line ln2 = Line.CreateBound(pt2, pt3);
			Line ln3 = Line.CreateBound(pt3, pt4);
			Line ln4 = Line.CreateBound(pt4, pt1);

			// Add lines in the CurveLoop collector
			List<Curve> lnsPoints = new List<Curve>();
			lnsPoints.Add(ln1);
			lnsPoints.Add(ln2);
			lnsPoints.Add(ln3);
			lnsPoints.Add(ln4);

			double topExtension = 1000;

			// Create a List of CurveLoops and add the bounding box curves to it 
			CurveLoop boundingBoxCurves = CurveLoop.Create(lnsPoints);
			IList<CurveLoop> CurveLoopsBoundary = new List<CurveLoop>() { boundingBoxCurves };

			// The rectangle at the top of the box is extruded 1000 ft upward, then mapped with the
			// bounding box transform.
			return SolidUtils.CreateTransformed(GeometryCreationUtilities.CreateExtrusionGeometry(CurveLoopsBoundary, XYZ.BasisZ, topExtension), boundingBox.Transform);
		}

		private double GetElementHeight(Element element)
        {
			var elementCategory = element.Category;
			if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_PipeCurves).Id)
			{
				// From imperial to imperial
				var pipeElement = element as Pipe;
				var outerDiameter = pipeElement.Diameter;
				var insulationParam = pipeElement.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
				if (insulationParam != null)
				{
					var insulationThickness = insulationParam.AsDouble();
					outerDiameter += (insulationThickness * 2);
				}

				return outerDiameter;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_Conduit).Id)
			{
				var conduitElement = element as Conduit;

				double height = 0;

				try
                {
					height = conduitElement.Height;
				}
				catch(Exception ex)
                {
					// When reading Height throws, the conduit diameter is used instead.
					height = conduitElement.Diameter;
				}

				return height;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_DuctCurves).Id)
			{
				var ductElement = element as Duct;
				return ductElement.Height;
			}
			else if (elementCategory.Id == Category.GetCategory(element.Document, BuiltInCategory.OST_CableTray).Id)
			{
				var cableTray = element as CableTray;
				return cableTray.Height;
			}

			return 0;
		}
	}
}
