using Autodesk.Revit.DB;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models.Hanger;

namespace Telvino.Update.UI.ViewModels
{
	/// <summary>
	/// Options of one hanger's placement: spacing and offsets as feet and inch text, run selection
	/// and grouping, and what the hanger rods attach to. The page view model sets the commands.
	/// </summary>
	public class HangerSeriesOptionsViewModel : BindableBase
	{
		private string _attachmentName = "None";
		private List<Element> _referenceElements = new List<Element>();

		public HangerItem SelectedHanger { get; set; }
		public HangerConfiguratorPageViewModel HangerConfiguratorPageViewModel { get; set; }
		public ICommand PlaceSeriesCommand { get; set; }
		public ICommand PlaceSingleCommand { get; set; }
		public ICommand HangerEditCommand { get; set; }
		public bool PlaceSeriesEnabled { get; set; }

		public bool AutoSelectRun { get; set; }
		public bool AutoGroupHangers { get; set; } = true;

		public string DistanceFeet { get; set; }
		public string DistanceInch { get; set; }
		public string XDistanceFeet { get; set; }
		public string XDistanceInch { get; set; }
		public string YDistanceFeet { get; set; }
		public string YDistanceInch { get; set; }
		public string ZDistanceFeet { get; set; }
		public string ZDistanceInch { get; set; }
		public string StartOffsetFeet { get; set; }
		public string StartOffsetInch { get; set; }

		public List<string> AttachmentNames { get; } = new List<string> { "None", "Nearest Structure", "Below Level", "Reference Plane" };

		/// <summary>
		/// Choosing "Below Level" or "Reference Plane" lists the document's levels or reference planes.
		/// </summary>
		public string AttachmentName
		{
			get { return _attachmentName; }
			set
			{
				SetProperty(ref _attachmentName, value);
				ReferenceElements = GetReferenceElements(value);
				SelectedReferenceElement = ReferenceElements.FirstOrDefault();
			}
		}

		public List<Element> ReferenceElements
		{
			get { return _referenceElements; }
			set { SetProperty(ref _referenceElements, value); }
		}

		private Element _selectedReferenceElement;
		public Element SelectedReferenceElement
		{
			get { return _selectedReferenceElement; }
			set { SetProperty(ref _selectedReferenceElement, value); }
		}

		public string AttachmentOffsetFeet { get; set; } = "0";
		public string AttachmentOffsetInch { get; set; } = "0";

		/// <summary>
		/// Spacing, X distance, Y distance, height offset and start offset, in feet.
		/// </summary>
		public double[] GetValues()
		{
			return new[]
			{
				ToFeet(DistanceFeet, DistanceInch),
				ToFeet(XDistanceFeet, XDistanceInch),
				ToFeet(YDistanceFeet, YDistanceInch),
				ToFeet(ZDistanceFeet, ZDistanceInch),
				ToFeet(StartOffsetFeet, StartOffsetInch)
			};
		}

		public AttachmentOption GetAttachmentData()
		{
			return new AttachmentOption
			{
				Name = AttachmentName,
				ReferenceElement = SelectedReferenceElement,
				OffsetInFeet = ToFeet(AttachmentOffsetFeet, AttachmentOffsetInch)
			};
		}

		// An unparsable or empty field counts as 0.
		private static double ToFeet(string feet, string inch)
		{
			double.TryParse(feet, out var feetValue);
			double.TryParse(inch, out var inchValue);
			return feetValue + inchValue / 12;
		}

		private static List<Element> GetReferenceElements(string attachmentName)
		{
			var doc = AddinDataProperties.GetAddinDataProperties().uiapp.ActiveUIDocument.Document;

			switch (attachmentName)
			{
				case "Below Level":
					return new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().ToList();
				case "Reference Plane":
					return new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).ToElements().ToList();
				default:
					return new List<Element>();
			}
		}
	}
}
