// Stand-in for Autodesk Revit's API (RevitAPI.dll): ForgeTypeId, UnitTypeId, SpecTypeId, GroupTypeId, UnitUtils.
// Internal units as in Revit: feet, square feet, cubic feet, radians. See stubs/Revit/README.md.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public static partial class UnitUtils
    {
        // сколько футов (внутренних единиц) в одной единице
        private static readonly Dictionary<ForgeTypeId, double> Factor = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.Millimeters, 1.0 / 304.8 },
            { UnitTypeId.CubicMeters, 1.0 / (0.3048 * 0.3048 * 0.3048) },
        };

        /// <summary>
        /// Only millimeters and cubic meters are known, so any other unit throws ArgumentException
        /// here; Revit converts every unit it defines.
        /// </summary>
        private static double F(ForgeTypeId unit)
        {
            if (unit == null || !Factor.TryGetValue(unit, out var f))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not a valid unit: " + unit);
            return f;
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * F(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / F(unitTypeId);
    }
}
