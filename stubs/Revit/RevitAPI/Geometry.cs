// Stand-in for Autodesk Revit's API (RevitAPI.dll): points, vectors, lines, curve loops, transforms, planes, boxes.
// Computed for real, in feet. See stubs/Revit/README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Add(XYZ s) => new XYZ(X + s.X, Y + s.Y, Z + s.Z);
        public XYZ Subtract(XYZ s) => new XYZ(X - s.X, Y - s.Y, Z - s.Z);
        public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
        public XYZ Divide(double k) => new XYZ(X / k, Y / k, Z / k);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ s) => X * s.X + Y * s.Y + Z * s.Z;
        public XYZ CrossProduct(XYZ s) => new XYZ(Y * s.Z - Z * s.Y, Z * s.X - X * s.Z, X * s.Y - Y * s.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ s) => Subtract(s).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;

        public XYZ Normalize()
        {
            var l = GetLength();
            return l < 1e-12 ? new XYZ(0, 0, 0) : Divide(l);
        }

        public bool IsAlmostEqualTo(XYZ s, double tolerance) => DistanceTo(s) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
        public static XYZ operator /(XYZ a, double k) => a.Divide(k);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public partial class UV
    {
        public static UV Zero { get; } = new UV(0, 0);
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public abstract partial class Curve
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract IntersectionResult Project(XYZ point);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        public abstract IList<XYZ> Tessellate();
    }

    public partial class Line : Curve
    {
        private readonly XYZ _origin;     // начало (для ограниченной — первая точка)
        private readonly XYZ _dir;        // единичное направление
        private readonly double _length;  // длина; для неограниченной — бесконечность
        private readonly bool _bound;

        private Line(XYZ origin, XYZ dir, double length, bool bound) { _origin = origin; _dir = dir; _length = length; _bound = bound; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var d = endpoint2 - endpoint1;
            // This stub accepts any bound line longer than 1e-9 feet. Revit rejects lines shorter
            // than its short-curve tolerance (Application.ShortCurveTolerance), which is a small
            // fraction of a foot and far larger.
            if (d.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, d.Normalize(), d.GetLength(), true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero length.");
            return new Line(origin, direction.Normalize(), double.PositiveInfinity, false);
        }

        public override bool IsBound => _bound;
        public override double Length => _length;

        public override XYZ GetEndPoint(int index)
        {
            if (!_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index == 0) return _origin;
            if (index == 1) return _origin + _dir * _length;
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
        }

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - _origin).DotProduct(_dir);
            if (_bound) t = Math.Max(0.0, Math.Min(_length, t));
            var q = _origin + _dir * t;
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }

        public override Curve CreateTransformed(Transform transform)
        {
            var o = transform.OfPoint(_origin);
            var d = transform.OfVector(_dir);
            return _bound ? CreateBound(o, transform.OfPoint(GetEndPoint(1))) : CreateUnbound(o, d);
        }

        public override Curve CreateReversed()
        {
            return _bound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(_origin, -_dir);
        }

        public override IList<XYZ> Tessellate()
        {
            if (!_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        }
    }

    public partial class CurveLoopIterator : IEnumerator<Curve>
    {
        private readonly List<Curve> _list;
        private int _pos = -1;
        internal CurveLoopIterator(List<Curve> list) { _list = list; }
        public Curve Current => _list[_pos];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_pos < _list.Count;
        public void Reset() => _pos = -1;
        public void Dispose() { }
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public void Append(Curve curve)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(curve));
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the curve loop.");
            _curves.Add(curve);
        }

        public CurveLoopIterator GetEnumerator() => new CurveLoopIterator(_curves);
        IEnumerator<Curve> IEnumerable<Curve>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ R(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var x = R(XYZ.BasisX); var y = R(XYZ.BasisY); var z = R(XYZ.BasisZ);
            var o = origin - (x * origin.X + y * origin.Y + z * origin.Z);
            return new Transform(o, x, y, z);
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

    }

    public partial class Plane
    {
        private Plane(XYZ origin, XYZ x, XYZ y) { Origin = origin; XVec = x.Normalize(); YVec = y.Normalize(); Normal = XVec.CrossProduct(YVec).Normalize(); }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero length.");
            // произвольная ось, как в Revit
            var x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64) ? XYZ.BasisY.CrossProduct(n) : XYZ.BasisZ.CrossProduct(n);
            x = x.Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        internal BoundingBoxXYZ Copy() => new BoundingBoxXYZ { Min = Min, Max = Max, Transform = new Transform(Transform), Enabled = Enabled };

        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> pts)
        {
            var list = pts.ToList();
            if (list.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
            };
        }
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }
}
