// Stand-in for Autodesk Revit's API (RevitAPI.dll): rooms – a closed outline on a level. See stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        internal List<UV> BoundaryField = new List<UV>();

        internal SpatialElement() { }

        internal double Bottom => (Doc.GetElement(LevelIdField) as Level)?.Elevation ?? 0.0;
        /// <summary>
        /// Height here is only the stored upper-offset value, or 10 feet when none is stored; Revit
        /// measures a room's top from its upper limit level plus that offset.
        /// </summary>
        internal double Height => StoredValue(BuiltInParameter.ROOM_UPPER_OFFSET) is double d ? d : 10.0;

        internal override BoundingBoxXYZ ComputeBox() =>
            BoundaryField.Count == 0 ? null : BoundingBoxXYZ.Of(BoundaryField.SelectMany(p => new[] { new XYZ(p.U, p.V, Bottom), new XYZ(p.U, p.V, Bottom + Height) }));

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            BoundaryField = ((string)x.Attribute("boundary") ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(','))
                .Select(a => new UV(ModelFile.Dbl(a[0]), ModelFile.Dbl(a[1])))
                .ToList();
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("boundary", string.Join(" ", BoundaryField.Select(p => ModelFile.Str(p.U) + "," + ModelFile.Str(p.V))));
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room() { Bic = BuiltInCategory.OST_Rooms; }

        /// <summary>Точка внутри контура в плане и по высоте между уровнем помещения и его верхом.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (point.Z < Bottom - 1e-9 || point.Z > Bottom + Height + 1e-9) return false;
            bool inside = false;
            var b = BoundaryField;
            for (int i = 0, j = b.Count - 1; i < b.Count; j = i++)
                if ((b[i].V > point.Y) != (b[j].V > point.Y)
                    && point.X < (b[j].U - b[i].U) * (point.Y - b[i].V) / (b[j].V - b[i].V) + b[i].U)
                    inside = !inside;
            return inside;
        }
    }
}
