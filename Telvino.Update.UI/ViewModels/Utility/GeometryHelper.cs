using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Telvino.Update.UI.ViewModels.Utility;

/// <summary>
/// Plain geometry on Revit points and curves, in the model's units (feet).
/// </summary>
public static class GeometryHelper
{
    public static XYZ GetMiddle(Curve curve)
    {
        return (curve.GetEndPoint(0) + curve.GetEndPoint(1)) / 2;
    }

    public static XYZ GetDirection(Curve curve)
    {
        return (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
    }

    /// <summary>
    /// Horizontal unit vector at right angles to the curve's direction.
    /// </summary>
    public static XYZ GetPerpendicular(Curve curve)
    {
        return GetDirection(curve).CrossProduct(XYZ.BasisZ).Normalize();
    }

    /// <summary>
    /// Lengthens a line by the given distances beyond its start and its end; negative values shorten it.
    /// </summary>
    public static Curve ExtendCurve(Curve curve, double startExtension, double endExtension)
    {
        var direction = GetDirection(curve);
        return Line.CreateBound(curve.GetEndPoint(0) - direction * startExtension, curve.GetEndPoint(1) + direction * endExtension);
    }

    /// <summary>
    /// True when both vectors point the same way within the tolerance, or opposite ways too when allowed.
    /// A missing vector is never parallel.
    /// </summary>
    public static bool AreVectorsParallel(XYZ first, XYZ second, double tolerance, bool allowOpposite)
    {
        if (first == null || second == null)
            return false;

        var dotProduct = first.Normalize().DotProduct(second.Normalize());
        if (allowOpposite)
            dotProduct = System.Math.Abs(dotProduct);

        return 1 - dotProduct <= tolerance;
    }

    public static XYZ CalculateAveragePoint(List<XYZ> points)
    {
        var sum = XYZ.Zero;
        foreach (var point in points)
            sum += point;

        return sum / points.Count;
    }

    public static XYZ FindNearestPoint(XYZ point, IEnumerable<XYZ> points)
    {
        return points.OrderBy(p => p.DistanceTo(point)).FirstOrDefault();
    }

    public static XYZ GetClosestPoint(XYZ point, List<XYZ> points)
    {
        return FindNearestPoint(point, points);
    }

    public static XYZ GetBBoxCenter(Element element)
    {
        var boundingBox = element.get_BoundingBox(null);
        return (boundingBox.Min + boundingBox.Max) / 2;
    }

    public static XYZ GetAverageBBoxesCenter(List<Element> elements)
    {
        return CalculateAveragePoint(elements.Select(GetBBoxCenter).ToList());
    }

    public static Element FindNearestElement(XYZ point, List<Element> elements)
    {
        return elements.OrderBy(element => GetBBoxCenter(element).DistanceTo(point)).FirstOrDefault();
    }

    /// <summary>
    /// The two curves lying furthest apart in plan, measured across the first curve's middle; span is that distance.
    /// </summary>
    public static List<Curve> GetFurthestCurves2D(List<Curve> curves, out double span)
    {
        var middle = GetMiddle(curves.First());
        var flatMiddles = curves.Select(curve =>
        {
            var projected = curve.Project(middle).XYZPoint;
            return new XYZ(projected.X, projected.Y, 0);
        }).ToList();

        span = 0;
        var furthest = new List<Curve> { curves.First(), curves.First() };
        for (int i = 0; i < curves.Count; i++)
        {
            for (int j = i + 1; j < curves.Count; j++)
            {
                var distance = flatMiddles[i].DistanceTo(flatMiddles[j]);
                if (distance > span)
                {
                    span = distance;
                    furthest = new List<Curve> { curves[i], curves[j] };
                }
            }
        }

        return furthest;
    }
}
