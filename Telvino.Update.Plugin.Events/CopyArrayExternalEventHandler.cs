/*
 * Splits picked conduits into equal-length sections joined by union fittings, inside one Revit
 * transaction. Execute resolves an optional fitting type, lets the user pick conduits, passes each
 * pick to MoveNext to collect related elements, and keeps only the conduits among them.
 * GetParallelConduits groups these into parallel bundles. GetConduitParts turns every conduit of a
 * bundle the same way through GetUnifiedConduitDirections, then uses GetFirstConduit to find the
 * leading conduit whose evenly spaced points set where each conduit is first cut. Each resulting
 * ConduitPart builds its sections, which are joined and reconnected to its family instances, and
 * then the part is deleted.
 */
using Autodesk.Revit.UI;
using Telvino.Update.UI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Telvino.Update.Plugin.Misc;
using Autodesk.Revit.UI.Selection;
using Telvino.Update.Plugin.Events.Models;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.MessageAndLoggingServices.Logging;
using System.Threading.Tasks;
using System.Threading;
using Telvino.Update.MessageAndLoggingServices.Utility;
using SR = Telvino.Update.SharedResources;

namespace Telvino.Update.Plugin.Events
{
    public class CopyArrayExternalEventHandler : ExternalEventHandlerWrapper<CopyArrayEntity>
    {
        /// <summary>
        /// Measured in Revit internal length units. It is both the minimum overlap for two conduits
        /// to count as side by side and the minimum distance of a first cut from a conduit's start.
        /// </summary>
        private readonly double MINIMAL_CONDUIT_LENGTH = 1;
        /// <summary>
        /// Largest gap, read from IntersectionResult.Distance, at which a parallel conduit still
        /// joins a group.
        /// </summary>
        private readonly double MAXIMAL_PARALLEL_DISTANCE = 100;

        public override void Execute(UIApplication app, CopyArrayEntity parameter)
        {
            try
            {
                // Stays InvalidElementId when no family item is given or no type is found; union
                // fittings are then created without changing any conduit type or fitting type.
                var elementTypeId = ElementId.InvalidElementId;
                var familyItem = parameter.FamilyItem;
                if (familyItem is not null)
                {
                    var elementType = app.GetElementType(familyItem);
                    if (elementType is not null)
                    {
                        elementTypeId = elementType.Id;
                    }
                }

                var uiDocument = app.ActiveUIDocument;
                var document = uiDocument.Document;
                // Pressing Escape here throws Revit's OperationCanceledException, which the first
                // catch swallows, so cancelling the pick ends Execute silently.
                var references = uiDocument.Selection.PickObjects(
                            objectType: ObjectType.Element,
                            selectionFilter: new ConduitSelectionFilter(),
                            statusPrompt: $"Select conduit(s)").ToList();

                var selectedElements = references.Select(r => document.GetElement(r.ElementId)).ToList();

                // The loop bodies are scheduled through a task scheduler built from the
                // synchronization context of the thread running Execute.
                var options = new ParallelOptions
                {
                    CancellationToken = new CancellationTokenSource().Token,
                    MaxDegreeOfParallelism = 100,
                    TaskScheduler = TaskScheduler.FromCurrentSynchronizationContext()
                };

                // MoveNext receives this one shared list by ref for every selected element; only
                // the Conduit entries in it are used afterwards.
                ICollection<Element> relatives = new List<Element>();
                Parallel.ForEach(selectedElements, options, el =>
                {
                    el.MoveNext(ref relatives);
                });

                var conduits = relatives.Where(r => r is Conduit).Cast<Conduit>().ToList();

                using (var t = new Transaction(document, "Copy Array"))
                {
                    if (t.Start("Start") == TransactionStatus.Started)
                    {
                        if (elementTypeId != ElementId.InvalidElementId)
                        {
                            // The chosen fitting becomes the union of each conduit's type.
                            Parallel.ForEach(conduits, options, conduit =>
                            {
                                (document.GetElement(conduit.GetTypeId()) as ConduitType)
                                .get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM)
                                .Set(elementTypeId);
                            });
                        }

                        // Each key is a group index, and each value holds a founding conduit plus
                        // the conduits found parallel and close to it.
                        var groups = GetParallelConduits(conduits.ToList());

                        var conduitParts = GetConduitParts(groups, parameter.Distance);

                        Parallel.ForEach(conduitParts, options, conduitPart =>
                        {
                            Conduit[] sections = conduitPart.BuildConduitSections();
                            FamilyInstance[] familyInstances = conduitPart.FamilyInstances;
                            // A failed union or reconnection ends the whole operation, so the
                            // transaction is not committed and the source conduit stays.
                            Parallel.ForEach(sections, options, (section, state, index) =>
                            {
                                // Connector 1 of section i is joined to connector 0 of section
                                // i+1; for the last section ElementAtOrDefault returns null, so no
                                // union follows it.
                                var firstConnector = section.GetEndConnector(1);
                                var secondConnector = sections.ElementAtOrDefault((int)index + 1)?.GetEndConnector(0);
                                if (firstConnector is not null && secondConnector is not null)
                                {
                                    var unionFitting = document.Create.NewUnionFitting(firstConnector, secondConnector);
                                    if (elementTypeId != ElementId.InvalidElementId)
                                    {
                                        unionFitting.ChangeTypeId(elementTypeId);
                                    }
                                }
                                // Every section is tried against every family instance of the
                                // part, and CanBeConnected chooses the connector pair to join.
                                foreach (var fi in familyInstances)
                                {
                                    if (fi.CanBeConnected(section, out Connector connector1, out Connector connector2))
                                    {
                                        connector1.ConnectTo(connector2);
                                    }
                                }
                            });
                            document.Delete(conduitPart.Id);
                        });

                    }

                    t.Commit();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other failure lands here; the using block disposes the uncommitted
                // transaction, which rolls back its changes.
                Message.ShowExclamation(e.Message, e.GetExceptionInfo(), nameof(SR.SystemIcons.Exclamation));
                Logger.LogException(e);
            }
        }
        
        /// <summary>
        /// Each conduit not yet grouped founds a group under the next index and collects every
        /// still-ungrouped conduit that is parallel to it, overlaps it along its axis and lies
        /// within MAXIMAL_PARALLEL_DISTANCE. A conduit joins at most one group, and input order
        /// decides which conduit founds each group.
        /// </summary>
        private Dictionary<int, List<Conduit>> GetParallelConduits(IList<Conduit> conduits)
        {
            var parallelGroup = new Dictionary<int, List<Conduit>>();
            var groupIndex = 0;
            foreach(var conduit in conduits)
            {
                if (parallelGroup.Values.SelectMany(values => values).ToList().Contains(conduit)) continue;

                parallelGroup.Add(groupIndex, new() { conduit });
                
                var conduitStartPoint = conduit.GetCurve().GetEndPoint(0);
                var conduitEndPoint = conduit.GetCurve().GetEndPoint(1);
                var conduitDirection = (conduitEndPoint - conduitStartPoint).Normalize();
                foreach (var other in conduits)
                {
                    if (parallelGroup.Values.SelectMany(values => values).ToList().Contains(other)) continue;

                    var otherStartPoint = other.GetCurve().GetEndPoint(0);
                    // Abs makes opposite directions count as parallel: (1,0,0) against (-1,0,0)
                    // gives a dot of -1 and an abs of 1, so both conduits are grouped and later
                    // turned the same way.
                    var dot = Math.Abs((other.GetCurve().GetEndPoint(1) - otherStartPoint).Normalize().DotProduct(conduitDirection));
                    var isParallel = (dot - 1 < 0.001 && dot - 1 > -0.001);

                    var isInNormalDirection = true;
                    // Project clamps to the other curve's ends. When the conduits do not overlap
                    // along their axis, both ends land on the same endpoint and the distance falls
                    // below MINIMAL_CONDUIT_LENGTH.
                    var ir1 = other.GetCurve().Project(conduitStartPoint);
                    var ir2 = other.GetCurve().Project(conduitEndPoint);
                    if (ir1.XYZPoint.DistanceTo(ir2.XYZPoint) < MINIMAL_CONDUIT_LENGTH)
                    {
                        isInNormalDirection = false;
                    }

                    // A projection landing on other's start was clamped, so its Distance is not
                    // the gap; the gap is then measured the other way, from other's start onto
                    // this conduit.
                    if (ir1.XYZPoint.DistanceTo(otherStartPoint) < 0.01)
                    {
                        ir1 = conduit.GetCurve().Project(otherStartPoint);
                    }

                    var isInDistance = (ir1.Distance < MAXIMAL_PARALLEL_DISTANCE);

                    if (isParallel && isInNormalDirection && isInDistance) parallelGroup[groupIndex].Add(other);
                }
                groupIndex++;
            }
            return parallelGroup;
        }

        /// <summary>
        /// A single-conduit group gets a part with break distance 0. In a larger group, every
        /// conduit takes its first cut near the same cross line, set by points spaced along the
        /// leading conduit. Only parts whose IsCuttable returns true are returned.
        /// </summary>
        private ICollection<ConduitPart> GetConduitParts(Dictionary<int, List<Conduit>> parallelGroups, double distance)
        {
            parallelGroups = GetUnifiedConduitDirections(parallelGroups);
            var conduitPart = new List<ConduitPart>();
            foreach (var group in parallelGroups)
            {
                if (group.Value.Count == 1)
                {
                    conduitPart.Add(new ConduitPart(group.Value.FirstOrDefault(), distance, 0));
                    continue;
                }
                else
                {
                    var firstConduit = GetFirstConduit(group.Value);

                    var curve = firstConduit.GetCurve();

                    var normal = firstConduit.Normal();

                    var intersectionPoints = new List<XYZ>();

                    // Points fall at each multiple of distance that lies at least distance inside
                    // both ends: length 10 with distance 3 gives 3 and 6, since 9 exceeds 10 - 3 =
                    // 7.
                    for (double pos = distance; pos <= curve.Length - distance; pos += distance)
                    {
                        var intersectionPoint = curve.GetEndPoint(0) + pos * normal;
                        intersectionPoints.Add(intersectionPoint);
                    }

                    foreach (var conduit in group.Value)
                    {
                        // Falls back to distance when no point projects at least
                        // MINIMAL_CONDUIT_LENGTH from this conduit's start.
                        var distanceOfBreak = distance;
                        foreach (var intersectionPoint in intersectionPoints)
                        {
                            var otherStartPoint = conduit.GetCurve().GetEndPoint(0);
                            var ir = conduit.GetCurve().Project(intersectionPoint).XYZPoint;
                            // Take distance 3 and a conduit starting 2 further along than the
                            // leading one: the point at 3 projects 1 from its start, so the break
                            // is 1. If it starts 2.5 further along, that point gives 0.5 and is
                            // skipped, and the point at 6 sets the break at 3.5.
                            if (ir.DistanceTo(otherStartPoint) >= MINIMAL_CONDUIT_LENGTH)
                            {
                                distanceOfBreak = ir.DistanceTo(otherStartPoint);
                                break;
                            }
                        }
                        conduitPart.Add(new ConduitPart(conduit, distance, distanceOfBreak));
                    }
                }
            }

            return conduitPart.Where(cp => cp.IsCuttable()).ToList();
        }

        /// <summary>
        /// For each group, picks the most common normal, taking the earliest-formed direction on a
        /// tie, and replaces every conduit whose normal differs with con.Reverse(); group keys are
        /// kept unchanged.
        /// </summary>
        private Dictionary<int, List<Conduit>> GetUnifiedConduitDirections(Dictionary<int, List<Conduit>> parallelGroups)
        {
            var result = new Dictionary<int, List<Conduit>>();
            foreach (var group in parallelGroups)
            {
                var normals = group.Value.Select(conduit => conduit.Normal()).ToList();
                // Normals are grouped by direction, each under the first normal almost equal to it.
                var mainNormal = normals
                    .GroupBy(i => normals.First(n => n.IsAlmostEqualTo(i)))
                    .OrderByDescending(grp => grp.Count())
                    .Select(grp => grp.Key).First();
                var newConduits = new List<Conduit>();
                group.Value.ForEach(con =>
                {
                    if (!con.Normal().IsAlmostEqualTo(mainNormal))
                    {
                        newConduits.Add(con.Reverse());
                        return;
                    }
                    newConduits.Add(con);
                });
                result.Add(group.Key, newConduits);
            }
            return result;
        }

        /// <summary>
        /// Returns the first conduit whose start projects onto no other conduit's interior, meaning
        /// a normalized parameter of 0 or 1 on every other curve. When none qualifies it returns
        /// the list's first conduit, and it returns null only for an empty list.
        /// </summary>
        private Conduit GetFirstConduit(List<Conduit> conduitGroup)
        {
            var firstConduit = conduitGroup.FirstOrDefault();
            foreach (var conduit in conduitGroup)
            {
                var others = new List<Conduit>(conduitGroup);
                others.Remove(conduit);
                var conduitFirstPoint = conduit.GetCurve().GetEndPoint(0);
                var onEndPoint = true;
                foreach(var other in others)
                {
                    var otherFirstPoint = other.GetCurve().GetEndPoint(0);
                    // Say A runs from 0 to 10 and B from 2 to 12 in the same direction: A's start
                    // clamps to B's start at parameter 0, so A qualifies, while B's start falls at
                    // 0.2 on A.
                    var pos = other.GetCurve().ComputeNormalizedParameter(other.GetCurve().Project(conduitFirstPoint).Parameter);
                    
                    if(pos > 0 && pos < 1)
                    {
                        onEndPoint = false;
                        break;
                    }
                }

                if(onEndPoint)
                {
                    firstConduit = conduit;
                    break;
                }
            }
            return firstConduit;
        }
    }
}
