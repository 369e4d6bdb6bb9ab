// Stand-in for Autodesk Revit's API (RevitAPI.dll): families, their types (symbols) and placed instances,
// and Autodesk.Revit.Creation (doc.Create). See stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>Коннекторы семейства/типа/экземпляра: номер и смещение от точки вставки (оси проекта).</summary>
    internal static class ConnectorDefs
    {
        public static List<(int Index, XYZ Offset)> Read(XElement x, XYZ origin) =>
            x.Elements("Connector")
             .Select(c => ((int)c.Attribute("index"), ModelFile.Xyz((string)c.Attribute("point")) - (origin ?? XYZ.Zero)))
             .ToList();

        public static void Write(XElement x, List<(int Index, XYZ Offset)> defs, XYZ origin)
        {
            foreach (var d in defs)
                x.Add(new XElement("Connector", new XAttribute("index", d.Index), new XAttribute("point", ModelFile.Str((origin ?? XYZ.Zero) + d.Offset))));
        }
    }

    public partial class Family : Element
    {
        internal FamilyPlacementType PlacementField = FamilyPlacementType.OneLevelBased;
        internal PartType PartTypeField = PartType.Undefined;
        internal List<(int Index, XYZ Offset)> ConnectorsField = new List<(int, XYZ)>();

        internal Family() { }

        public FamilyPlacementType FamilyPlacementType => PlacementField;

        internal override Parameter Computed(BuiltInParameter bip) =>
            bip == BuiltInParameter.FAMILY_CONTENT_PART_TYPE ? ReadOnly(bip, StorageType.Integer, () => (int)PartTypeField) : base.Computed(bip);

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            if (x.Attribute("placement") != null) PlacementField = (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), (string)x.Attribute("placement"));
            if (x.Attribute("partType") != null) PartTypeField = (PartType)Enum.Parse(typeof(PartType), (string)x.Attribute("partType"));
            ConnectorsField = ConnectorDefs.Read(x, null);
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("placement", PlacementField.ToString());
            if (PartTypeField != PartType.Undefined) x.SetAttributeValue("partType", PartTypeField.ToString());
            ConnectorDefs.Write(x, ConnectorsField, null);
        }
    }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId FamilyIdField = ElementId.InvalidElementId;
        internal bool ActiveField = true;
        internal List<(int Index, XYZ Offset)> ConnectorsField = new List<(int, XYZ)>();

        internal FamilySymbol() { }

        public Family Family => Doc.GetElement(FamilyIdField) as Family;
        public override string FamilyName => Family?.Name ?? base.FamilyName;
        public bool IsActive => ActiveField;

        public void Activate()
        {
            if (ActiveField) return;
            Doc.EnsureModifiable();
            ActiveField = true;
        }

        internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Concat(new[] { FamilyIdField });

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            FamilyIdField = ModelFile.Id(x, "family");
            ActiveField = (bool?)x.Attribute("active") ?? true;
            ConnectorsField = ConnectorDefs.Read(x, null);
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "family", FamilyIdField);
            if (!ActiveField) x.SetAttributeValue("active", "false");
            ConnectorDefs.Write(x, ConnectorsField, null);
        }
    }

    public partial class FamilyInstance : Element
    {
        internal List<(int Index, XYZ Offset)> ConnectorsField = new List<(int, XYZ)>();

        internal FamilyInstance() { }

        public FamilySymbol Symbol
        {
            get => Doc.GetElement(TypeIdField) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }

        /// <summary>
        /// Hand and facing here come only from the rotation about Z, so they stay horizontal and
        /// ignore hand or facing flips and mirroring. In Revit, these properties reflect such
        /// flips.
        /// </summary>
        public XYZ HandOrientation => new XYZ(Math.Cos(RotationField), Math.Sin(RotationField), 0);
        public XYZ FacingOrientation => new XYZ(-Math.Sin(RotationField), Math.Cos(RotationField), 0);

        public MEPModel MEPModel => new MEPModel(this);

        internal XYZ ConnectorOrigin(int index)
        {
            var d = ConnectorsField.First(c => c.Index == index);
            return (PointField ?? XYZ.Zero) + d.Offset;
        }

        internal override Parameter Computed(BuiltInParameter bip)
        {
            switch (bip)
            {
                case BuiltInParameter.FAMILY_LEVEL_PARAM:
                    return LevelIdField == ElementId.InvalidElementId ? null : ReadOnly(bip, StorageType.ElementId, () => LevelIdField);
                case BuiltInParameter.INSTANCE_ELEVATION_PARAM:
                case BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM:
                    // отметка от уровня: меняет положение экземпляра
                    if (PointField == null) return null;
                    return new Parameter(this, ParamData.Bi(bip, StorageType.Double, null),
                        () => PointField.Z - ((Doc.GetElement(LevelIdField) as Level)?.Elevation ?? 0.0),
                        v =>
                        {
                            var baseZ = (Doc.GetElement(LevelIdField) as Level)?.Elevation ?? 0.0;
                            MoveBy(new XYZ(0, 0, baseZ + (double)v - PointField.Z));
                            return true;
                        });
            }
            return base.Computed(bip);
        }

        private static readonly string[] WidthNames = { "Ширина", "Width", "Диаметр", "Diameter", "Наружный диаметр", "D" };
        private static readonly string[] DepthNames = { "Длина", "Length", "Глубина", "Depth" };
        private static readonly string[] HeightNames = { "Высота", "Height", "H" };

        private double Size(string[] names)
        {
            foreach (var el in new Element[] { this, Symbol })
                foreach (var n in names)
                {
                    var p = el?.LookupParameter(n);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
                }
            return 0.0;
        }

        private double Bip(BuiltInParameter bip) =>
            get_Parameter(bip)?.AsDouble() ?? Symbol?.get_Parameter(bip)?.AsDouble() ?? 0.0;

        /// <summary>
        /// Габарит: основная надпись — влево и вверх от точки на SHEET_WIDTH × SHEET_HEIGHT; прочее — точка вставки
        /// ± половина ширины/длины (параметры «Ширина»/«Диаметр», «Длина»), вверх на «Высота», с учётом поворота,
        /// и точки коннекторов.
        /// </summary>
        internal override BoundingBoxXYZ ComputeBox()
        {
            if (PointField == null) return null;
            var p = PointField;
            if (Bic == BuiltInCategory.OST_TitleBlocks)
            {
                double w = Bip(BuiltInParameter.SHEET_WIDTH), h = Bip(BuiltInParameter.SHEET_HEIGHT);
                return new BoundingBoxXYZ { Min = new XYZ(p.X - w, p.Y, p.Z), Max = new XYZ(p.X, p.Y + h, p.Z) };
            }
            // Revit takes an instance's bounding box from the family's actual geometry. This stub
            // only estimates it from size parameters, height and connector points, so its boxes
            // can differ from Revit's.
            var pts = new List<XYZ> { p };
            double wd = Size(WidthNames), dp = Size(DepthNames), ht = Size(HeightNames);
            if (dp <= 0) dp = wd;
            var hand = HandOrientation; var face = FacingOrientation;
            foreach (var sx in new[] { -0.5, 0.5 })
                foreach (var sy in new[] { -0.5, 0.5 })
                    foreach (var z in new[] { 0.0, ht })
                        pts.Add(p + hand * (sx * wd) + face * (sy * dp) + XYZ.BasisZ * z);
            pts.AddRange(ConnectorsField.Select(c => p + c.Offset));
            return BoundingBoxXYZ.Of(pts);
        }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            ConnectorsField = ConnectorDefs.Read(x, PointField);
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ConnectorDefs.Write(x, ConnectorsField, PointField);
        }

        /// <summary>Новый экземпляр типа: параметры экземпляра из семейства, коннекторы из типа (или семейства).</summary>
        internal static FamilyInstance Place(Document doc, XYZ location, FamilySymbol symbol, Level level, Element host, ElementId ownerView)
        {
            doc.EnsureModifiable();
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");

            var fi = new FamilyInstance
            {
                PointField = location,
                TypeIdField = symbol.Id,
                Bic = symbol.Bic,
                OwnerViewIdField = ownerView ?? ElementId.InvalidElementId,
            };
            if (host is Level hl) level = hl;
            else if (host != null)
            {
                fi.HostIdField = host.Id;
                if (level == null) level = doc.GetElement(host.LevelId) as Level;
            }
            fi.LevelIdField = level?.Id ?? ElementId.InvalidElementId;

            var fam = symbol.Family;
            if (fam != null)
                foreach (var d in fam.ParamsDict.Values) fi.SetStored(d.Copy());
            var defs = symbol.ConnectorsField.Count > 0 ? symbol.ConnectorsField : fam?.ConnectorsField ?? new List<(int, XYZ)>();
            var rot = Transform.CreateRotation(XYZ.BasisZ, fi.RotationField);
            fi.ConnectorsField = defs.Select(d => (d.Index, rot.OfVector(d.Offset))).ToList();
            return doc.AddNew(fi);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public abstract partial class ItemFactoryBase
    {
        internal readonly DB.Document Doc;
        internal ItemFactoryBase(DB.Document doc) { Doc = doc; }

        /// <summary>
        /// This stub ignores structuralType. In Revit, it decides whether the new instance is a
        /// structural member such as a beam, brace, column or footing.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, location, symbol, null, host, null);

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || view.IsModelView && view.ViewType == ViewType.ThreeD)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves cannot be created in this view.");
            Doc.EnsureModifiable();
            var dc = geometryCurve is Line ? new DetailLine() : new DetailCurve();
            dc.CurveField = geometryCurve;
            dc.OwnerViewIdField = view.Id;
            return Doc.AddNew(dc);
        }
    }

    public abstract partial class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document doc) : base(doc) { }
    }

    public partial class Document : FamilyItemFactory
    {
        internal Document(DB.Document doc) : base(doc) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Place(Doc, location, symbol, level, null, null);
    }
}
