using System.Collections.Generic;
using Autodesk.Revit.DB;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models.Hanger;

namespace Telvino.Update.UI.ViewModels.Utility;

/// <summary>
/// Reads a configured hanger's parameters by name, with values as display strings: the form the
/// configurator sends them in and Actions.ChangeParameters sets them with.
/// </summary>
public static class HangerParametersUtility
{
    /// <summary>
    /// Parameters of the hanger's family file, read from its current type.
    /// </summary>
    public static Dictionary<string, string> GetHangerParameters(HangerItem hangerItem)
    {
        var parameters = new Dictionary<string, string>();
        var familyDocument = AddinDataProperties.GetAddinDataProperties().uiapp.Application.OpenDocumentFile(hangerItem.FileName);

        try
        {
            var familyManager = familyDocument.FamilyManager;
            foreach (FamilyParameter parameter in familyManager.Parameters)
            {
                parameters[parameter.Definition.Name] = parameter.StorageType == StorageType.String
                    ? familyManager.CurrentType.AsString(parameter)
                    : familyManager.CurrentType.AsValueString(parameter);
            }
        }
        finally
        {
            familyDocument.Close(false);
        }

        return parameters;
    }

    /// <summary>
    /// Parameters of a placed hanger: its type's, then its own.
    /// </summary>
    public static Dictionary<string, string> GetHangerParameters(FamilyInstance familyInstance)
    {
        var parameters = new Dictionary<string, string>();

        foreach (var element in new Element[] { familyInstance.Symbol, familyInstance })
        {
            foreach (Parameter parameter in element.Parameters)
            {
                parameters[parameter.Definition.Name] = parameter.StorageType == StorageType.String
                    ? parameter.AsString()
                    : parameter.AsValueString();
            }
        }

        return parameters;
    }

    /// <summary>
    /// The configurator's type code from the "Hanger Type" text, e.g. "Custom Trapeze" gives
    /// "CUSTOM_TRAPEZE"; without one the hanger is a custom trapeze.
    /// </summary>
    public static string GetHangerTypeFromParameter(Dictionary<string, string> parameters)
    {
        if (!parameters.TryGetValue("Hanger Type", out var hangerType) || string.IsNullOrWhiteSpace(hangerType))
            return "CUSTOM_TRAPEZE";

        return hangerType.Trim().ToUpperInvariant().Replace(' ', '_');
    }
}
