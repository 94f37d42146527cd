// Stand-in for the Revit API (the host program): points, vectors, transforms, lines and the few
// solids the add-in builds. Lengths are in feet, Revit's internal unit; angles in radians.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        private double _x, _y, _z;

        public XYZ() { }
        public XYZ(double x, double y, double z) { _x = x; _y = y; _z = z; }

        public static XYZ Zero => new(0, 0, 0);
        public static XYZ BasisX => new(1, 0, 0);
        public static XYZ BasisY => new(0, 1, 0);
        public static XYZ BasisZ => new(0, 0, 1);

        public double X => _x;
        public double Y => _y;
        public double Z => _z;

        public double GetLength() => Math.Sqrt(_x * _x + _y * _y + _z * _z);

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-9 ? Zero : new XYZ(_x / length, _y / length, _z / length);
        }

        public XYZ Add(XYZ other) => this + other;
        public XYZ Multiply(double value) => this * value;
        public XYZ Negate() => -this;
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public double DotProduct(XYZ other) => _x * other._x + _y * other._y + _z * other._z;
        public XYZ CrossProduct(XYZ o) => new(_y * o._z - _z * o._y, _z * o._x - _x * o._z, _x * o._y - _y * o._x);

        /// <summary>The angle between the vectors, from 0 to pi.</summary>
        public double AngleTo(XYZ other)
        {
            double lengths = GetLength() * other.GetLength();
            if (lengths < 1e-12) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(other) / lengths)));
        }

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other ?? throw new System.ArgumentNullException(nameof(other))) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => new(a._x + b._x, a._y + b._y, a._z + b._z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a._x - b._x, a._y - b._y, a._z - b._z);
        public static XYZ operator -(XYZ a) => new(-a._x, -a._y, -a._z);
        public static XYZ operator *(XYZ a, double value) => new(a._x * value, a._y * value, a._z * value);
        public static XYZ operator *(double value, XYZ a) => a * value;
        public static XYZ operator /(XYZ a, double value) => new(a._x / value, a._y / value, a._z / value);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", _x, _y, _z);
    }

    public class Transform
    {
        private XYZ _origin = XYZ.Zero, _basisX = XYZ.BasisX, _basisY = XYZ.BasisY, _basisZ = XYZ.BasisZ;

        private Transform() { }

        public static Transform Identity => new();
        public XYZ Origin => _origin;
        public XYZ BasisX => _basisX;
        public XYZ BasisY => _basisY;
        public XYZ BasisZ => _basisZ;

        public static Transform CreateTranslation(XYZ vector) => new() { _origin = vector };

        /// <summary>Rotation about the axis through the point, counter-clockwise seen from the axis tip.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform { _basisX = Rotate(XYZ.BasisX), _basisY = Rotate(XYZ.BasisY), _basisZ = Rotate(XYZ.BasisZ) };
            rotation._origin = point - rotation.OfVector(point);
            return rotation;
        }

        public XYZ OfVector(XYZ v) => _basisX * v.X + _basisY * v.Y + _basisZ * v.Z;
        public XYZ OfPoint(XYZ p) => _origin + OfVector(p);

    }

    public abstract class GeometryObject
    {
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance)
        {
            XYZPoint = point;
            Parameter = parameter;
            Distance = distance;
        }

        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double GetEndParameter(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();

        public double ComputeNormalizedParameter(double rawParameter)
            => (rawParameter - GetEndParameter(0)) / (GetEndParameter(1) - GetEndParameter(0));

        public double ComputeRawParameter(double normalizedParameter)
            => GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));

        public double Distance(XYZ point) => Project(point).Distance;
    }

    /// <summary>
    /// A straight line. A bound line runs from parameter 0 at its start to its length at its end;
    /// an unbound line is infinite both ways.
    /// </summary>
    public class Line : Curve
    {
        private XYZ _origin;
        private XYZ _direction;
        private double _length;
        private bool _isBound;

        private Line() { }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            // Only lines shorter than 1e-9 feet are rejected here. Revit also rejects any line
            // shorter than its short-curve tolerance (Application.ShortCurveTolerance), which is
            // about a thirty-second of an inch.
            if (length < 1e-9)
                throw new Exceptions.ArgumentsInconsistentException("The curve is too short.");
            return new Line { _origin = endpoint1, _direction = (endpoint2 - endpoint1).Normalize(), _length = length, _isBound = true };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
            => new() { _origin = origin, _direction = direction.Normalize(), _isBound = false };

        public XYZ Origin => _origin;
        public XYZ Direction => _direction;
        public override bool IsBound => _isBound;
        public override double Length => _isBound ? _length : double.PositiveInfinity;

        public override XYZ GetEndPoint(int index)
        {
            if (!_isBound)
                throw new Exceptions.InvalidOperationException("The curve is unbound.");
            // Any index other than 0 gives the end point here. Revit accepts only 0 or 1 and
            // throws for any other index.
            return index == 0 ? _origin : _origin + _direction * _length;
        }

        public override double GetEndParameter(int index) => _isBound ? (index == 0 ? 0 : _length) : (index == 0 ? double.NegativeInfinity : double.PositiveInfinity);

        public override XYZ Evaluate(double parameter, bool normalized)
            => _origin + _direction * (normalized ? ComputeRawParameter(parameter) : parameter);

        /// <summary>The nearest point of the curve: on a bound line, clamped to its ends.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            double parameter = (point - _origin).DotProduct(_direction);
            if (_isBound)
                parameter = Math.Max(0, Math.Min(_length, parameter));
            XYZ nearest = _origin + _direction * parameter;
            return new IntersectionResult(nearest, parameter, nearest.DistanceTo(point));
        }

        public override Curve CreateTransformed(Transform transform)
            => _isBound
                ? CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
                : CreateUnbound(transform.OfPoint(_origin), transform.OfVector(_direction));

        public override Curve CreateReversed()
            => _isBound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(_origin, -_direction);
    }

    public class Plane : GeometryObject
    {
        private XYZ _origin, _normal, _xVec, _yVec;

        private Plane() { }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisX.CrossProduct(n).Normalize();
            return new Plane { _origin = origin, _normal = n, _xVec = x, _yVec = n.CrossProduct(x) };
        }

        public XYZ Origin => _origin;
        public XYZ Normal => _normal;
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            // The curves are added here without any check. Revit throws when the curves do not
            // join end to end into a contiguous loop.
            loop._curves.AddRange(curves);
            return loop;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A solid is kept as the corner points of its outline; the stand-in measures it by its
    /// bounding box, which is exact for the boxes the add-in extrudes.
    /// </summary>
    public class Solid : GeometryObject
    {
        internal List<XYZ> Points { get; } = new();

        public BoundingBoxXYZ GetBoundingBox() => new()
        {
            Min = new XYZ(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
            Max = new XYZ(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z))
        };
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            var solid = new Solid();
            XYZ offset = extrusionDir.Normalize() * extrusionDist;
            // Only each curve's start point is kept, plus its copy moved by the extrusion, and the
            // loops are not checked. So an arc is reduced to its first corner. Revit builds the
            // full solid from the curves and throws for loops that are not closed or not planar.
            foreach (XYZ point in profileLoops.SelectMany(loop => loop).Select(curve => curve.GetEndPoint(0)))
            {
                solid.Points.Add(point);
                solid.Points.Add(point + offset);
            }
            return solid;
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var transformed = new Solid();
            transformed.Points.AddRange(solid.Points.Select(transform.OfPoint));
            return transformed;
        }
    }
}
