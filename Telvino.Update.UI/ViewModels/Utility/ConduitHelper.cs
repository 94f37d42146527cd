/*
 * Builds conduit runs from a Revit selection by finding conduits at run ends and walking a
 * ConduitRun from each. CreateConduitRuns either widens the selection to everything reachable
 * through fittings, or keeps the selection and passes its ids down as a boundary that runs must
 * stop at. GetStartAndEndSegments decides what counts as an end, using IsConnectedToEndFitting and
 * FindConnectorConnectedToNestedInvalidConduit. GetStartSegments narrows those ends to the ones
 * lying alongside a reference segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;


namespace Telvino.Update.UI.ViewModels.Utility;

public class ConduitHelper
{
    public static List<ConduitRun> CreateConduitRuns(List<Element> selectedElements, bool autoSelectRun, double channelLength)
    {
        IEnumerable<long> validElementsIds;
        List<Element> elements;
        // In auto-select mode validElementsIds stays null, which turns off the boundary check, so
        // runs may reach anything connected.
        if (autoSelectRun)
        {
            elements = GetAllRunElementsFlat(selectedElements);
            validElementsIds = null;
            var runMidPoint = GeometryHelper.GetAverageBBoxesCenter(selectedElements);
        }
        else
        {
            elements = selectedElements;
            validElementsIds = elements.Select(element => element.Id.Value);
        }

        // With no fitting in the set, every element becomes a starting point.
        var segments = elements.Any(el => el.Category.Name.Contains("Fitting"))
            ? GetStartAndEndSegments(elements, validElementsIds, out _)
            : elements;

        // A run with two ends is built once from each end, and GetDistinctRuns keeps only the
        // first copy.
        return GetDistinctRuns(segments
            .Select(start => new ConduitRun(start, validElementsIds))
            .ToList());
    }

    /// <summary>
    /// Keeps the first of each group of runs that are equal under ConduitRun.Equals, in original
    /// order, using a pairwise scan.
    /// </summary>
    static List<ConduitRun> GetDistinctRuns(List<ConduitRun> originalList)
    {
        // Create a list to store distinct items
        List<ConduitRun> distinctList = new List<ConduitRun>();

        // Iterate through the original list
        foreach (var conduitRun in originalList)
        {
            // If the item is not already in the distinct list, add it
            if (!distinctList.Any(crun => crun.Equals(conduitRun)))
            {
                distinctList.Add(conduitRun);
            }
        }

        return distinctList;
    }
    /// <summary>
    /// Every selected element stays in the result, but only MEPCurve elements start a traversal.
    /// </summary>
    static List<Element> GetAllRunElementsFlat(List<Element> selectedElements)
    {
        var allConduitBoundElements = new List<Element>(selectedElements);

        foreach (var element in selectedElements)
        {
            if (element is not MEPCurve conduitMepCurve)
                continue;

            AppendConnectedElementsRecursive(conduitMepCurve, ref allConduitBoundElements);
        }

        return allConduitBoundElements;
    }

    /// <summary>
    /// Walks conduit to fitting to conduit, depth-first. For each connector the first attached
    /// owner other than the curve is taken, and only a FamilyInstance is walked through to the
    /// elements on its other connectors.
    /// </summary>
    static void AppendConnectedElementsRecursive(MEPCurve conduitMepCurve, ref List<Element> connectedElements)
    {
        foreach (var connector in conduitMepCurve.ConnectorManager.Connectors.Cast<Connector>())
        {
            var connectors = connector.AllRefs.Cast<Connector>();
            var fitting = connectors.Select(c => c?.Owner).FirstOrDefault(o => o?.Id.Value != conduitMepCurve.Id.Value);
            if (fitting is FamilyInstance newFitting)
            {
                if (!connectedElements.Select(e => e.Id.Value).Contains(fitting.Id.Value))
                {
                    connectedElements.Add(fitting);
                }
                foreach (var fittingConnector in newFitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>())
                {
                    var conduit = fittingConnector.AllRefs
                                                .Cast<Connector>()
                                                .Select(c => c?.Owner)
                                                .FirstOrDefault(o => o?.Id.Value != fitting.Id.Value
                                                                        && o?.Id.Value != conduitMepCurve.Id.Value);
                    if (conduit is not null)
                    {
                        // A conduit is descended into only when it is first added, which stops the
                        // recursion from cycling around a closed ring.
                        if (!connectedElements.Select(e => e.Id.Value).Contains(conduit.Id.Value))
                        {
                            connectedElements.Add(conduit);
                            if (conduit is MEPCurve conduitCurve)
                            {
                                AppendConnectedElementsRecursive(conduitCurve, ref connectedElements);    // Recursive call for the next segment
                            }
                        }
                    }
                }
            }
        }
    }


    public static List<Element> GetStartSegments(List<Element> elements,
                                                double channelLength = 0,
                                                IEnumerable<long> validElementsIds = null,
                                                XYZ startReferencePoint = null)
    {
        var fittings = elements.Where(el => el.Category.Name.Contains("Fitting"));

        // With no fitting in the list, the input is returned unchanged.
        if (!fittings.Any()) return elements;

        elements = elements.Where(el => !fittings.Contains(el)).ToList();
        var segments = GetStartAndEndSegments(elements, validElementsIds, out var onlySingleSegments);


        // No conduit continues through a fully used fitting, so all fitting-free elements are
        // returned as starts.
        if (onlySingleSegments) return elements;

        Element referenceSegment = startReferencePoint == null
                                    ? segments[0]
                                    : GeometryHelper.FindNearestElement(startReferencePoint, segments);

        var startSegments = GetAlignedSegments(segments, referenceSegment, channelLength);

        return startSegments;
    }

    /// <summary>
    /// An MEPCurve is an end when a connector is unconnected, attaches to an end fitting, or, when
    /// a boundary is set, leads across a fitting to an element outside validElementsIds.
    /// onlySingleSegments stays true unless some connector is connected without leading to an end
    /// fitting, so an empty list gives true.
    /// </summary>
    private static List<Element> GetStartAndEndSegments(List<Element> elements,
                                                        IEnumerable<long> validElementsIds,
                                                        out bool onlySingleSegments)
    {
        bool hasonlySingleSegments = true;
        var startSegments = elements.Where(conduit =>
        {
            bool isStartOrEndSegment = false;

            if (conduit is not MEPCurve conduitMepCurve)
            {
                return false;
            }

            var conduitConnectors = conduitMepCurve.ConnectorManager.Connectors.Cast<Connector>();

            foreach (var connector in conduitConnectors)
            {
                if (connector.IsConnected && !IsConnectedToEndFitting(connector, conduit))
                {
                    hasonlySingleSegments = false;
                }
                else
                {
                    isStartOrEndSegment = true;
                }

                // After an end is found the boundary check is skipped, but later connectors can
                // still clear hasonlySingleSegments.
                if (isStartOrEndSegment) continue;

                var conduitInvalidConnector = FindConnectorConnectedToNestedInvalidConduit(conduit, validElementsIds, conduitConnectors);

                if (conduitInvalidConnector != null)
                {
                    isStartOrEndSegment = true;
                }
            }

            return isStartOrEndSegment;
        }).ToList();

        // The flag is written inside the Where predicate, so it is complete only after ToList has
        // enumerated every element.
        onlySingleSegments = hasonlySingleSegments;

        return startSegments;
    }



    /// <summary>
    /// Gives true only when the first attached element other than thisElement is a FamilyInstance
    /// with an unused connector, such as a tee with an open branch. An elbow with both ends used
    /// gives false, and so does a neighbour that is not a FamilyInstance, because null compared
    /// with 0 is false.
    /// </summary>
    public static bool IsConnectedToEndFitting(Connector connector, Element thisElement)
    {
        var connectedFitting = connector.AllRefs
                                        .Cast<Connector>()
                                        .FirstOrDefault(con => !con.Owner.Id.Value.Equals(thisElement.Id.Value)).Owner
                                        as FamilyInstance;

        return connectedFitting?.MEPModel.ConnectorManager.UnusedConnectors.Size > 0;
    }

    /// <summary>
    /// Keeps the sample and each segment that is parallel to it within 0.0005, overlaps it along
    /// its length, and lies within the width sideways in plan.
    /// </summary>
    static List<Element> GetAlignedSegments(List<Element> segments, Element sampleSegment, double channelLength)
    {
        var sampleDirection = GetElementDirection(sampleSegment);
        var sampleCurve = ((LocationCurve)sampleSegment.Location).Curve;
        var sampleCurveStart = sampleCurve.GetEndPoint(0);
        var sampleCurveEnd = sampleCurve.GetEndPoint(1);
        var sampleCurveMiddle = GeometryHelper.GetMiddle(sampleCurve);

        return segments.Where(seg =>
        {
            if (seg.Equals(sampleSegment)) return true;

            var isParallel = GeometryHelper.AreVectorsParallel(GetElementDirection(seg), sampleDirection, 0.0005, true);
            var curve = ((LocationCurve)seg.Location).Curve;
            var projectedStart = curve.Project(sampleCurveStart);
            var projectedEnd = curve.Project(sampleCurveEnd);
            var middleProjection = curve.Project(sampleCurveMiddle);
            var specifiedLength = 0.5;
            // Project returns the nearest point on the bounded curve, so this distance is how much
            // of the sample's extent the segment covers, compared with 0.5 in Revit's internal
            // feet.
            bool connectedToEnds = projectedStart.XYZPoint.DistanceTo(projectedEnd.XYZPoint) >= specifiedLength;
            // With channelLength 2 the limit is 2.05, so a parallel conduit 1.5 to the side passes
            // and one 3 away does not; a channelLength of 0 falls back to 22.
            var specifiedWidth = channelLength != 0 ? (channelLength + 0.05) : 22;
            // Z is dropped from both points, so vertical offset never counts.
            var orientationsMatch = new XYZ(middleProjection.XYZPoint.X, middleProjection.XYZPoint.Y, 0)
                                        .DistanceTo(new XYZ(sampleCurveMiddle.X, sampleCurveMiddle.Y, 0))
                                    < specifiedWidth;

            return isParallel && connectedToEnds && orientationsMatch;
        }).ToList();
    }

    /// <summary>
    /// Returns null for elements without a location curve or whose curve is not a Line, such as an
    /// arc.
    /// </summary>
    static XYZ GetElementDirection(Element element)
    {
        if (element.Location is not LocationCurve locationCurve)
        {
            return null;
        }

        if (locationCurve.Curve is not Line line)
        {
            return null;
        }

        return line.Direction;
    }

    public static Connector FindConnectorConnectedToNestedInvalidConduit(Element conduit,
                                                                        IEnumerable<long> validElementsIds,
                                                                        IEnumerable<Connector> conduitConnectors)
    {
        // A null set, as in auto-select mode, means no boundary, so nothing is reported.
        if (validElementsIds == null) return null;

        foreach (var connector in conduitConnectors)
        {
            var fitting = connector.AllRefs
                                    .Cast<Connector>()
                                    .Select(c => c?.Owner)
                                    .FirstOrDefault(o => o?.Id.Value != conduit.Id.Value);

            if (fitting is FamilyInstance newFitting)
            {
                foreach (var fittingConnector in newFitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>())
                {
                    var otherElement = fittingConnector.AllRefs
                                                .Cast<Connector>()
                                                .Select(c => c?.Owner)
                                                .FirstOrDefault(o => o?.Id.Value != fitting.Id.Value
                                                                    && o?.Id.Value != conduit.Id.Value);

                    if (otherElement is null) continue;

                    // The first connector that leads across a fitting to an element outside the
                    // set marks where the selection ends mid-run.
                    if (!validElementsIds.Contains(otherElement.Id.Value))
                    {
                        return connector;
                    }
                }
            }
        }

        return null;
    }
}
