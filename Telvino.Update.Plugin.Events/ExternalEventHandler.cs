/*
 * Runs in Revit's API context when the wrapper's event fires, receiving a FamilyItem that is
 * resolved to an element type. If element ids were set beforehand, each selected family instance
 * whose category matches the resolved symbol is switched to that type. Elements that are skipped
 * are counted, reported and left selected. With no ids set, it asks Revit to start placing the
 * symbol instead. Errors are shown and logged rather than passed back to Revit.
 */
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.MessageAndLoggingServices.Utility;
using Telvino.Update.Plugin.Misc;
using Telvino.Update.Plugin.Models;
using Telvino.Update.UI.Models;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using System;
using System.Collections.Generic;

namespace Telvino.Update.Plugin.Events
{
    public class ExternalEventHandler : ExternalEventHandlerWrapper<FamilyItem>
    {
        /// <summary>
        /// Set by the caller before raising the event. Null or empty makes Execute place the type
        /// instead of replacing elements.
        /// </summary>
        public List<ElementId> selectedElementIDs;

        public override void Execute(UIApplication uiApp, FamilyItem familyItem)
        {
            try
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var uidoc = uiApp.ActiveUIDocument;
                var symbol = uiApp.GetElementType(familyItem);
                if (selectedElementIDs != null && selectedElementIDs.Count > 0)
                {
                    List<ElementId> elemNotRepl = new();
                    // A type that is not a FamilySymbol leaves familySym null, so every selected
                    // element is then reported as not replaced.
                    var familySym = doc.GetElement(symbol.Id) as FamilySymbol;
                    foreach (var elem in selectedElementIDs)
                    {
                        var currentFamInst = doc.GetElement(elem) as FamilyInstance;
                        if (currentFamInst == null || familySym == null)
                        {
                            elemNotRepl.Add(elem);
                            continue;
                        }
                        else if (currentFamInst.Category.Name != familySym.Category.Name)
                        {
                            elemNotRepl.Add(elem);
                            continue;
                        }
                        using Transaction tr = new(doc, "ReplaceFamilySymbol");
                        tr.Start();
                        doc.GetElement(elem).ChangeTypeId(symbol.Id);
                        tr.Commit();
                    }
                    if (elemNotRepl.Count > 0)
                    {
                        Message.ShowMessage($"{elemNotRepl.Count} of the selected elements cannot be switched to {symbol.FamilyName}, because their Category is different than [{symbol.Category.Name}]", "Information");

                        using Transaction tr = new(doc, "SelectInconsistentElems");
                        tr.Start();
                        // Leaves only the skipped elements selected so the user can find them.
                        uidoc.Selection.SetElementIds(elemNotRepl);
                        tr.Commit();
                    }

                }
                else if (symbol != null)
                {
                    uidoc.PostRequestForElementTypePlacement(symbol);
                }
            }
            catch (Exception e)
            {
                Message.ShowError(e.Message, e.GetExceptionInfo(), "Error");
                Logger.LogException(e);
            }
        }
    }
}
