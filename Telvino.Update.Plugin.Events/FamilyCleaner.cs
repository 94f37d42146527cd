using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Telvino.Update.Plugin.Events
{
    /// <summary>
    /// Strips a configured hanger family down to what its configured type uses. Each purge runs
    /// in its own transaction. The rules are the same for every hanger type.
    /// </summary>
    public static class FamilyCleaner
    {
        /// <summary>
        /// Deletes every family type but the current one.
        /// </summary>
        public static void PurgeTypes(Document familyDoc)
        {
            var manager = familyDoc.FamilyManager;
            using (Transaction t = new(familyDoc, "Purge types"))
            {
                t.Start();
                var current = manager.CurrentType;
                foreach (var type in manager.Types.Cast<FamilyType>().Where(type => type.Name != current.Name).ToList())
                {
                    manager.CurrentType = type;
                    manager.DeleteCurrentType();
                }
                manager.CurrentType = current;
                t.Commit();
            }
        }

        /// <summary>
        /// Removes the family's own input parameters nothing uses: they hold no value in the
        /// configured type, no formula names them, no element parameter is associated with them
        /// and they hold no formula. Built-in, shared and instance parameters (each placed hanger
        /// holds its own, such as its TELVINO ID) and those of the Data group (the hanger's
        /// information) stay.
        /// </summary>
        public static void PurgeParameters(Document familyDoc, string hangerType)
        {
            var manager = familyDoc.FamilyManager;
            using (Transaction t = new(familyDoc, "Purge parameters"))
            {
                t.Start();
                var parameters = manager.GetParameters();
                var formulas = parameters.Where(p => !string.IsNullOrEmpty(p.Formula)).Select(p => p.Formula).ToList();
                foreach (var parameter in parameters)
                {
                    if (IsKept(parameter) || manager.CurrentType.HasValue(parameter) || !string.IsNullOrEmpty(parameter.Formula) || formulas.Any(f => f.Contains(parameter.Definition.Name)))
                    {
                        continue;
                    }
                    manager.RemoveParameter(parameter);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Drops the formulas that name no parameter (plain values written as formulas); the
        /// parameter keeps the value.
        /// </summary>
        public static void PurgeFormulas(Document familyDoc, string hangerType)
        {
            var manager = familyDoc.FamilyManager;
            using (Transaction t = new(familyDoc, "Purge formulas"))
            {
                t.Start();
                var parameters = manager.GetParameters();
                foreach (var parameter in parameters.Where(p => !string.IsNullOrEmpty(p.Formula)))
                {
                    if (!parameters.Any(p => parameter.Formula.Contains(p.Definition.Name)))
                    {
                        manager.SetFormula(parameter, null);
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Deletes the nested types that no instance in the family uses and no type parameter of
        /// the current type points at; a nested family with none of its types used goes whole.
        /// </summary>
        public static void PurgeUnusedFamilyData(Document familyDoc)
        {
            var manager = familyDoc.FamilyManager;
            using (Transaction t = new(familyDoc, "Purge unused family data"))
            {
                t.Start();
                var used = new HashSet<ElementId>(new FilteredElementCollector(familyDoc).OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>().Select(fi => fi.Symbol.Id));
                foreach (var parameter in manager.GetParameters().Where(p => p.StorageType == StorageType.ElementId))
                {
                    var id = manager.CurrentType.AsElementId(parameter);
                    if (id is not null)
                    {
                        used.Add(id);
                    }
                }

                var families = new FilteredElementCollector(familyDoc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => familyDoc.OwnerFamily is null || f.Id != familyDoc.OwnerFamily.Id).ToList();
                foreach (var family in families)
                {
                    var symbolIds = family.GetFamilySymbolIds().ToList();
                    var unused = symbolIds.Where(id => !used.Contains(id)).ToList();
                    if (unused.Count == symbolIds.Count)
                    {
                        familyDoc.Delete(family.Id);
                    }
                    else if (unused.Count > 0)
                    {
                        familyDoc.Delete(unused);
                    }
                }
                t.Commit();
            }
        }

        private static bool IsKept(FamilyParameter parameter)
        {
            return (parameter.Definition as InternalDefinition)?.BuiltInParameter is not (null or BuiltInParameter.INVALID)
                || parameter.IsShared
                || parameter.IsInstance
                || parameter.AssociatedParameters.Size > 0
                || GroupTypeId.Data.Equals(parameter.Definition.GetGroupTypeId());
        }
    }
}
