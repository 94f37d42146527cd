/*
 * Splits selected conduits into sections joined by union fittings of a chosen coupling family, all
 * inside one Revit transaction. PlaceCouplingArray keeps only the conduits, GetParallelConduits
 * groups those that run parallel, overlap and lie close together, GetUnifiedConduitDirections
 * turns each group to one shared direction, and GetConduitParts works out where each conduit's
 * cutting pattern starts so that cuts line up across a group. Each resulting ConduitPart is then
 * cut into sections, the sections are joined, attached fittings are reconnected and the original
 * conduit is deleted. Any exception other than Revit's cancellation is shown to the user and
 * logged.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Telvino.Update.UI.Models;
using Telvino.Update.Plugin.Events.Models;
using Telvino.Update.Plugin.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExtensionMethods = Telvino.Update.MessageAndLoggingServices.Utility.ExtensionMethods;
using Logger = Telvino.Update.MessageAndLoggingServices.Logging.Logger;
using Messages = Telvino.Update.MessageAndLoggingServices.Messages.Message;

namespace Telvino.Update.UI.ViewModels.Utility
{
    public class CouplingArrayHelper
    {
        #region Constant Values
        /// <summary>
        /// Shortest overlap, in the document's length units, that two parallel conduits must share
        /// along their run to be grouped.
        /// </summary>
        private const double MINIMAL_CONDUIT_LENGTH = 1;
        /// <summary>
        /// Largest distance between two parallel conduits that still puts them in one group.
        /// </summary>
        private const double MAXIMAL_PARALLEL_DISTANCE = 100;
        #endregion

        #region Methods
        public static void PlaceCouplingArray(Family couplingFamily, List<Element> systemElements, double minDistance, double maxDistance, double offset)
        {
            try
            {
                // Only the first symbol of the family is used for the unions; if the family has
                // none, the unions keep their default type.
                ElementId? elementTypeId = couplingFamily.GetFamilySymbolIds()?.FirstOrDefault();
                Document document = couplingFamily.Document;

                // FromCurrentSynchronizationContext throws when the calling thread has no
                // synchronization context; that exception is caught below and reported.
                ParallelOptions po = new()
                {
                    CancellationToken = new CancellationTokenSource().Token,
                    MaxDegreeOfParallelism = 100,
                    TaskScheduler = TaskScheduler.FromCurrentSynchronizationContext()
                };

                ICollection<Conduit> conduits = systemElements.Where(r => r is Conduit).Cast<Conduit>().ToList();

                using Transaction transaction = new(document, "Copy Array");

                if (transaction.Start("Start") == TransactionStatus.Started)
                {
                    // Grouping and start positions are computed for all conduits before any of
                    // them is cut, so a group's alignment is not affected by edits made during the
                    // loop.
                    Parallel.ForEach(GetConduitParts(GetParallelConduits(conduits.ToList()), minDistance, maxDistance, offset), po, (ConduitPart conduitPart) =>
                   {
                       int index = 0;
                       Conduit[] conduitSections = conduitPart.BuildConduitSections();
                       FamilyInstance[] familyInstances = conduitPart.FamilyInstances;

                       // A failed union or reconnection ends the whole placement, so the
                       // transaction is not committed and the original conduit stays.
                       foreach (Conduit conduit in conduitSections)
                       {
                           Connector? startConnector = conduit.GetEndConnector(1);
                           // The last section has no successor, so ElementAtOrDefault yields null
                           // and no union follows it; n sections get n-1 unions.
                           Connector? endConnector = conduitSections.ElementAtOrDefault(index + 1)?.GetEndConnector(0);

                           if (startConnector is not null && endConnector is not null)
                           {
                               FamilyInstance newElbow0 = document.Create.NewUnionFitting(startConnector, endConnector);
                               if (elementTypeId != null && elementTypeId != ElementId.InvalidElementId)
                               {
                                   newElbow0.ChangeTypeId(elementTypeId);
                               }
                           }

                           // Fittings that were attached to the original conduit are connected to
                           // whichever new section CanBeConnected matches.
                           foreach (FamilyInstance fi in familyInstances)
                           {
                               if (fi.CanBeConnected(conduit, out Connector? cp1, out Connector? cp2))
                               {
                                   cp1.ConnectTo(cp2);
                               }
                           }

                           index++;
                       }

                       // The original conduit is removed once its sections and connections exist.
                       document.Delete(conduitPart.Id);
                   });
                }

                transaction.Commit();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception e)
            {
                // Cancellation by Revit is ignored above; any other failure is shown and logged
                // here.
                Messages.ShowExclamation(e.Message, ExtensionMethods.GetExceptionInfo(e), "Exclamation");
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Greedy grouping: each conduit not yet in a group opens a new group under the next index
        /// and pulls in every ungrouped conduit that is parallel, overlaps and lies close. A
        /// conduit is never in two groups, and the order of the input decides which conduit leads
        /// each group.
        /// </summary>
        private static Dictionary<int, List<Conduit>> GetParallelConduits(IList<Conduit> conduits)
        {
            Dictionary<int, List<Conduit>> parallelGroups = [];

            int index = 0;

            foreach (Conduit currentConduit in conduits)
            {
                if (!parallelGroups.Values.SelectMany(values => values).ToList().Contains(currentConduit))
                {
                    parallelGroups.Add(index, [currentConduit]);

                    XYZ currentStartPoint = currentConduit.GetCurve().GetEndPoint(0);
                    XYZ currentEndPoint = currentConduit.GetCurve().GetEndPoint(1);
                    XYZ currentVector = (currentEndPoint - currentStartPoint).Normalize();

                    foreach (Conduit otherConduit in conduits)
                    {
                        // The current conduit is already in its group, so this check also keeps it
                        // from being compared with itself.
                        if (!parallelGroups.Values.SelectMany(values => values).ToList().Contains(otherConduit))
                        {
                            XYZ otherPoint = otherConduit.GetCurve().GetEndPoint(0);

                            double dotProduct = Math.Abs((otherConduit.GetCurve().GetEndPoint(1) - otherPoint).Normalize().DotProduct(currentVector));

                            // The absolute dot product of the unit directions must lie within
                            // 0.001 of 1, so opposite directions count as parallel; for example,
                            // 0.9995 passes and 0.998 fails.
                            bool parallelismConstraint = dotProduct - 1 < 0.001 && dotProduct - 1 > -0.001;
                            bool minimalLengthConstraint = true;

                            // Both ends of the current conduit are projected onto the other
                            // conduit; the distance between the two projections is the length they
                            // share.
                            IntersectionResult otherPointProjection = otherConduit.GetCurve().Project(currentStartPoint);
                            IntersectionResult currentPointProjection = otherConduit.GetCurve().Project(currentEndPoint);

                            if (otherPointProjection.XYZPoint.DistanceTo(currentPointProjection.XYZPoint) < MINIMAL_CONDUIT_LENGTH)
                            {
                                minimalLengthConstraint = false;
                            }

                            // If the current start falls at or beyond the other conduit's start,
                            // its projection clamps to that end and Distance would include the gap
                            // along the run; projecting the other's start onto the current conduit
                            // measures the sideways spacing instead.
                            if (otherPointProjection.XYZPoint.DistanceTo(otherPoint) < 0.01)
                            {
                                otherPointProjection = currentConduit.GetCurve().Project(otherPoint);
                            }

                            bool maximalDistanceConstraint = otherPointProjection.Distance < MAXIMAL_PARALLEL_DISTANCE;

                            if (parallelismConstraint && minimalLengthConstraint && maximalDistanceConstraint)
                            {
                                parallelGroups[index].Add(otherConduit);
                            }
                        }
                    }

                    index++;
                }
            }

            return parallelGroups;
        }

        /// <summary>
        /// Single conduits start their pattern at 0. In larger groups, MoveNext on the group's
        /// first conduit fills coordinates, and each conduit starts at the distance from its own
        /// start to the first of those points that projects at least offset along it, or at offset
        /// if none does. Parts that IsCuttable rejects are dropped.
        /// </summary>
        private static ConduitPart[] GetConduitParts(Dictionary<int, List<Conduit>> parallelGroups, double minDistance, double maxDistance, double offset)
        {
            parallelGroups = GetUnifiedConduitDirections(parallelGroups);

            List<ConduitPart> conduitParts = [];

            foreach (KeyValuePair<int, List<Conduit>> kv in parallelGroups)
            {
                if (kv.Value.Count == 1)
                {
                    conduitParts.Add(new(kv.Value.FirstOrDefault()!, minDistance, maxDistance, offset, 0));
                }
                else
                {
                    Conduit firstConduit = GetFirstConduit(kv.Value);
                    ICollection<XYZ> coordinates = [];
                    firstConduit.MoveNext(minDistance, maxDistance, offset, 0, ref coordinates);

                    foreach (Conduit conduit in kv.Value)
                    {
                        double rogKoord = offset;

                        foreach (XYZ koordinat in coordinates)
                        {
                            XYZ start = conduit.GetCurve().GetEndPoint(0);
                            XYZ projection = conduit.GetCurve().Project(koordinat).XYZPoint;

                            if (projection.DistanceTo(start) >= offset)
                            {
                                rogKoord = projection.DistanceTo(start);
                                break;
                            }
                        }

                        // Starts beyond maxDistance wrap into one interval: with maxDistance 10, a
                        // start of 23 becomes 3, while 7 stays 7.
                        rogKoord = rogKoord > maxDistance ? rogKoord % maxDistance : rogKoord;

                        conduitParts.Add(new(conduit, minDistance, maxDistance, offset, rogKoord));
                    }
                }
            }

            return conduitParts.Where(cp => cp.IsCuttable()).ToArray();
        }

        /// <summary>
        /// Each conduit whose Normal differs from the group's most common normal is replaced by the
        /// result of its Reverse, so a group runs one way before start positions are measured from
        /// conduit start points.
        /// </summary>
        private static Dictionary<int, List<Conduit>> GetUnifiedConduitDirections(Dictionary<int, List<Conduit>> parallelGroups)
        {
            Dictionary<int, List<Conduit>> unifiedParallelGroups = [];

            foreach (KeyValuePair<int, List<Conduit>> kv in parallelGroups)
            {
                List<XYZ>? normals = [.. kv.Value.Select(conduit => conduit.Normal())];

                // Normals are grouped by direction, each under the first normal almost equal to
                // it. Ties between equally common normals go to whichever was grouped first.
                XYZ mainNormal = normals
                    .GroupBy(i => normals.First(n => n.IsAlmostEqualTo(i)))
                    .OrderByDescending(grp => grp.Count())
                    .Select(grp => grp.Key)
                    .First();

                List<Conduit> newConduits = [];

                kv.Value.ForEach(con =>
                {
                    if (!(con.Normal().IsAlmostEqualTo(mainNormal)))
                    {
                        newConduits.Add(con.Reverse());
                    }
                    else
                    {
                        newConduits.Add(con);
                    }
                });

                unifiedParallelGroups.Add(kv.Key, newConduits);
            }

            return unifiedParallelGroups;
        }

        /// <summary>
        /// Picks the first conduit whose start point projects onto no other conduit's interior,
        /// meaning a normalized parameter strictly between 0 and 1. A projection at 0.4 rules a
        /// conduit out, while one clamped to 0 or 1 does not. With no such conduit, the group's
        /// first entry is returned.
        /// </summary>
        private static Conduit GetFirstConduit(List<Conduit> conduitGroup)
        {
            Conduit result = conduitGroup.FirstOrDefault()!;

            foreach (Conduit currentConduit in conduitGroup)
            {
                List<Conduit> otherConduits = new(conduitGroup);
                otherConduits.Remove(currentConduit);

                XYZ currentStartPoint = currentConduit.GetCurve().GetEndPoint(0);

                bool everyProjectionResultsOutside = true;

                foreach (Conduit otherConduit in otherConduits)
                {
                    otherConduit.GetCurve().GetEndPoint(0);

                    double projectionParam = otherConduit.GetCurve().ComputeNormalizedParameter(
                        otherConduit.GetCurve().Project(currentStartPoint).Parameter);

                    if (projectionParam > 0 && projectionParam < 1)
                    {
                        everyProjectionResultsOutside = false;
                        break;
                    }
                }

                if (everyProjectionResultsOutside)
                {
                    result = currentConduit;
                    break;
                }
            }

            return result;
        }
        #endregion
    }
}
