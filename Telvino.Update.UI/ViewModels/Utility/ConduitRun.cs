/*
 * Holds one conduit run as its conduits in walk order, built by following each ConduitElement's
 * NextConduit from a start conduit. Equality and hashing ignore order, which lets ConduitHelper
 * drop duplicate runs.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Telvino.Update.UI.ViewModels.Utility;



public class ConduitRun
{
    public List<ConduitElement> OrderedConduits { get; set; }

    public ConduitRun(Element startConduit, IEnumerable<long> validElementsIds = null)
    {
        var conduits = new List<ConduitElement>();

        // A start that is not an MEPCurve leaves OrderedConduits null, which Equals and
        // GetHashCode allow for.
        if (startConduit is not MEPCurve)
        {
            return;
        }

        var currentElement = startConduit;
        ConduitElement prevConduit = null;

        while (currentElement != null)
        {

            var conduit = new ConduitElement(currentElement, prevConduit, validElementsIds);

            conduits.Add(conduit);

            prevConduit = conduit;
            currentElement = conduit.NextConduit;
        }

        OrderedConduits = conduits;
        SetIndices();
    }

    /// <summary>
    /// Runs holding the same conduits are the same run, whichever end they were walked from.
    /// </summary>
    public override bool Equals(object obj)
    {
        // If either list is null, equality falls back to reference identity.
        if (obj is not ConduitRun other || OrderedConduits == null || other.OrderedConduits == null)
            return ReferenceEquals(this, obj);

        return OrderedConduits.Select(c => c.Conduit.Id.Value).ToHashSet()
            .SetEquals(other.OrderedConduits.Select(c => c.Conduit.Id.Value));
    }

    public override int GetHashCode()
    {
        // XOR ignores order, matching the set comparison: ids walked as 5, 7 or as 7, 5 both give
        // 5 ^ 7 = 2.
        return OrderedConduits?.Aggregate(0L, (hash, c) => hash ^ c.Conduit.Id.Value).GetHashCode() ?? 0;
    }

    private void SetIndices()
    {
        for (int i = 0; i < OrderedConduits.Count; i++)
        {
            // Index 0 is the start conduit.
            OrderedConduits[i].Index = i;
        }
    }
}
