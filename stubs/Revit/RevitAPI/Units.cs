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
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId PipeSize { get; } = new ForgeTypeId("autodesk.spec.aec.piping:pipeSize-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId Plumbing { get; } = new ForgeTypeId("autodesk.parameter.group:plumbing-1.0.0");
    }

    public static partial class UnitUtils
    {
        // сколько футов (внутренних единиц) в одной единице
        private static readonly Dictionary<ForgeTypeId, double> Factor = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.Feet, 1.0 },
            { UnitTypeId.Inches, 1.0 / 12.0 },
            { UnitTypeId.Millimeters, 1.0 / 304.8 },
            { UnitTypeId.Centimeters, 1.0 / 30.48 },
            { UnitTypeId.Meters, 1.0 / 0.3048 },
            { UnitTypeId.SquareFeet, 1.0 },
            { UnitTypeId.SquareMeters, 1.0 / (0.3048 * 0.3048) },
            { UnitTypeId.CubicFeet, 1.0 },
            { UnitTypeId.CubicMeters, 1.0 / (0.3048 * 0.3048 * 0.3048) },
            { UnitTypeId.Radians, 1.0 },
            { UnitTypeId.Degrees, Math.PI / 180.0 },
        };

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
