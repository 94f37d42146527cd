using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Telvino.Update.UI.ViewModels
{
	public partial class HangerConfiguratorPageViewModel
	{
		private static readonly List<BuiltInCategory> StructureCategories = new List<BuiltInCategory>
		{
			BuiltInCategory.OST_StructuralFraming,
			BuiltInCategory.OST_Floors,
			BuiltInCategory.OST_Roofs
		};

		// Gets the bottom of the lowest structure (framing, floor or roof) met by the space straight
		// above the hanger; -1000 when there is none.
		private double GetNearestStructureAboveMinZ(FamilyInstance fi)
		{
			var spaceAbove = CreateTopExtendedBoundingBox(fi);

			var structureBottoms = new FilteredElementCollector(fi.Document)
				.WherePasses(new ElementMulticategoryFilter(StructureCategories))
				.WhereElementIsNotElementType()
				.WherePasses(new ElementIntersectsSolidFilter(spaceAbove))
				.Select(element => element.get_BoundingBox(null))
				.Where(boundingBox => boundingBox != null)
				.Select(boundingBox => boundingBox.Min.Z)
				.ToList();

			return structureBottoms.Any() ? structureBottoms.Min() : -1000d;
		}
	}
}
