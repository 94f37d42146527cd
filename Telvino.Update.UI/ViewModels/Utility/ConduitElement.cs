/*
 * Wraps one conduit segment for a walk along a conduit run. It finds the segment's start and end
 * points, the fitting at each end and the conduit on the far side of each fitting. The first
 * segment starts at a free end; each later segment starts at the connector nearest the previous
 * segment's next fitting. Neighbours are kept only when validElementsIds is null or contains their
 * id. Start, End, Direction and Curve are then oriented in walking order, and Index is left for
 * the caller to set.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Telvino.Update.UI.ViewModels.Utility
{
    public class ConduitElement
    {
        public Element Conduit { get; private set; }

        public Element PreviousConduit { get; private set; }

        public Element NextConduit { get; private set; }

        /// <summary>
        /// Fittings and neighbour conduits are set only by SetConnectedElements and stay null when
        /// no matching connection is found.
        /// </summary>
        public Element PreviousFitting { get; private set; }

        public Element NextFitting { get; private set; }

        public Curve Curve { get; private set; }

        public XYZ Direction { get; private set; }

        public XYZ Start { get; private set; }

        public XYZ Middle { get; private set; }

        public XYZ End { get; private set; }

        public int Index { get; set; }

        public ConduitElement(Element conduit, ConduitElement previousConduit, IEnumerable<long> validElementsIds)
        {
            SetConnectedElements(conduit, previousConduit, validElementsIds, out XYZ startPoint, out XYZ endPoint);

            Conduit = conduit;
            Start = startPoint;
            End = endPoint;
            // Direction is not normalised, so its length is the segment length; for example, start
            // (0,0,0) and end (10,0,0) give (10,0,0).
            Direction = startPoint == null || endPoint == null ? null : endPoint - startPoint;
            Curve revitCurve = (conduit.Location as LocationCurve)?.Curve;
            if (revitCurve != null)
            {
                // The curve is reversed when needed so its first endpoint matches Start and it
                // runs in walking order.
                // Without a start the curve is kept as it is.
                Curve = startPoint == null || revitCurve.GetEndPoint(0).IsAlmostEqualTo(startPoint) ? revitCurve : revitCurve.CreateReversed();
                // Middle is taken from the curve as Revit stores it, before any reversal.
                Middle = GeometryHelper.GetMiddle(revitCurve);
            }
            else
            {
                Curve = null;
                Middle = null;
            }
        }

        private void SetConnectedElements(Element conduit, ConduitElement previousConduitElement, IEnumerable<long> validElementsIds, out XYZ start, out XYZ end)
        {
            start = null;
            end = null;
            // For an element that is not an MEPCurve, every point and neighbour stays null.
            if (!(conduit is MEPCurve mepCurve))
            {
                return;
            }
            IEnumerable<Connector> connectors = mepCurve.ConnectorManager.Connectors.Cast<Connector>();
            if (previousConduitElement == null)
            {
                start = GetConduitSegmentFreeEnd(conduit, validElementsIds);
                if (start == null)
                {
                    // The walk stops at this conduit, which has no start, end or neighbours.
                    Autodesk.Revit.UI.TaskDialog.Show("", "Unable to define start and end of conduit.");
                    return;
                }
            }
            else
            {
                // This relies on the previous element's NextFitting, so segments must be built in
                // walking order.
                XYZ prevFittingCenter = GeometryHelper.GetBBoxCenter(previousConduitElement.NextFitting);
                start = GeometryHelper.FindNearestPoint(prevFittingCenter, connectors.Select(c => c.Origin));
            }

            foreach (var connector in connectors)
            {
                // Any connector that is not at the start counts as the next side; with two
                // connectors, End becomes the other one.
                bool isNext = !connector.Origin.IsAlmostEqualTo(start);
                if (isNext)
                {
                    end = connector.Origin;
                }
                if (!connector.IsConnected)
                {
                    continue;
                }
                // The connected owner is the first referenced element other than this conduit.
                var connectedElement = connector.AllRefs.Cast<Connector>().FirstOrDefault(con => con.Owner.Id.Value != conduit.Id.Value)?.Owner;
                // The "!= false" test is true when the id set is null and when it contains the id,
                // so a null set accepts every neighbour.
                if (connectedElement == null || validElementsIds?.Contains(connectedElement.Id.Value) != false)
                {
                    if (isNext)
                    {
                        NextFitting = connectedElement;
                    }
                    else
                    {
                        PreviousFitting = connectedElement;
                    }
                }

                // A connected connector with no other owner clears the neighbour conduit on that
                // side.
                if (connectedElement == null)
                {
                    if (isNext)
                    {
                        NextConduit = null;
                    }
                    else
                    {
                        PreviousConduit = null;
                    }
                }
                else if (connectedElement is FamilyInstance fittingFI)
                {
                    // This looks across the fitting for the first element, other than this
                    // conduit, that is attached to any of the fitting's connectors.
                    var conduitAcrossFitting = fittingFI.MEPModel.ConnectorManager.Connectors.Cast<Connector>().SelectMany(con => con.AllRefs.Cast<Connector>())
                        .Select(con => con?.Owner).FirstOrDefault(elem => elem?.Id.Value != conduit.Id.Value);
                    if (conduitAcrossFitting == null || validElementsIds?.Contains(conduitAcrossFitting.Id.Value) != false)
                    {
                        if (isNext)
                        {
                            NextConduit = conduitAcrossFitting;
                        }
                        else
                        {
                            PreviousConduit = conduitAcrossFitting;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Find free end of the segment.
        /// </summary>
        private XYZ GetConduitSegmentFreeEnd(Element conduit, IEnumerable<long> validElementsIds)
        {
            if (!(conduit is MEPCurve mepCurve))
            {
                return null;
            }
            // An unconnected connector is the plainest free end, so it is tried first.
            IEnumerable<IConnector> unusedConnectors = mepCurve.ConnectorManager.UnusedConnectors.Cast<IConnector>();
            if (unusedConnectors.Any())
            {
                return unusedConnectors.ElementAt(0).Origin;
            }
            else
            {
                IEnumerable<Connector> connectors = mepCurve.ConnectorManager.Connectors.Cast<Connector>();
                // Next comes a connector that ConduitHelper.IsConnectedToEndFitting accepts, then
                // the nested-invalid-conduit search. If neither matches, the result is null and
                // the constructor leaves Start null.
                Connector connector = connectors.FirstOrDefault(con => ConduitHelper.IsConnectedToEndFitting(con, conduit));
                if (connector == null)
                {
                    connector = ConduitHelper.FindConnectorConnectedToNestedInvalidConduit(conduit, validElementsIds, connectors);
                }

                return connector?.Origin;
            }
        }
    }
}
