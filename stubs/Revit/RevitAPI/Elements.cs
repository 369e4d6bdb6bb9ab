// Stand-in for Autodesk Revit's API (RevitAPI.dll): Element, ElementType, Location, Level, SketchPlane, curve elements.
// One Element base with a parameter dictionary; see stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Document Doc;
        internal ElementId IdField = ElementId.InvalidElementId;
        internal string NameField;
        internal BuiltInCategory Bic = BuiltInCategory.INVALID;
        internal ElementId TypeIdField = ElementId.InvalidElementId;
        internal ElementId LevelIdField = ElementId.InvalidElementId;
        internal ElementId HostIdField = ElementId.InvalidElementId;
        internal ElementId OwnerViewIdField = ElementId.InvalidElementId;
        internal ElementId SystemIdField = ElementId.InvalidElementId;
        internal bool PinnedField;
        internal XYZ PointField;
        internal double RotationField;
        internal Curve CurveField;
        internal Dictionary<string, ParamData> ParamsDict = new Dictionary<string, ParamData>();

        internal Element() { }

        public Document Document => Doc;
        public ElementId Id => IdField;

        public virtual string Name
        {
            get => NameField ?? (this is ElementType ? null : Doc?.GetElement(TypeIdField)?.Name) ?? "";
            // Any element accepts a new name here; Revit refuses to rename elements whose name is
            // read-only.
            set { Doc.EnsureModifiable(); NameField = value; }
        }

        public Category Category => Bic == BuiltInCategory.INVALID ? null : Doc?.Settings.Categories.get_Item(Bic);

        public bool Pinned
        {
            get => PinnedField;
            set { Doc.EnsureModifiable(); PinnedField = value; }
        }

        public virtual ElementId LevelId => LevelIdField;
        public bool ViewSpecific => OwnerViewIdField != ElementId.InvalidElementId;

        public Location Location =>
            CurveField != null ? new LocationCurve(this) : PointField != null ? (Location)new LocationPoint(this) : null;

        public bool IsValidObject => Doc != null && Doc.ElementsById.TryGetValue(IdField.Value, out var e) && ReferenceEquals(e, this);

        public ElementId GetTypeId() => TypeIdField;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            // Any element type in the document is accepted; Revit also rejects types that do not
            // suit this element, such as a type of another category.
            if (!(Doc.GetElement(typeId) is ElementType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The typeId is not a valid type for this element.");
            Doc.EnsureModifiable();
            TypeIdField = typeId;
            return Id;
        }

        // ---------- параметры ----------

        public Parameter LookupParameter(string name)
        {
            var d = ParamsDict.Values.FirstOrDefault(p => p.Name == name);
            return d == null ? null : new Parameter(this, d);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (ParamsDict.TryGetValue(ParamData.KeyOf(null, parameterId), out var d)) return new Parameter(this, d);
            return Computed(parameterId);
        }

        /// <summary>Вычисляемые (только для чтения) встроенные параметры.</summary>
        internal virtual Parameter Computed(BuiltInParameter bip)
        {
            switch (bip)
            {
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                    if (this is ElementType || TypeIdField == ElementId.InvalidElementId) return null;
                    return ReadOnly(bip, StorageType.ElementId, () => TypeIdField);
                case BuiltInParameter.CURVE_ELEM_LENGTH:
                    return CurveField == null ? null : ReadOnly(bip, StorageType.Double, () => CurveField.Length);
                case BuiltInParameter.RBS_SYSTEM_NAME_PARAM:
                    return System == null ? null : ReadOnly(bip, StorageType.String, () => System?.Name);
                case BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM:
                    return System == null ? null : ReadOnly(bip, StorageType.ElementId, () => System?.GetTypeId());
                case BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM:
                    return System == null ? null : ReadOnly(bip, StorageType.String,
                        () => System?.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString());
            }
            return null;
        }

        internal Parameter ReadOnly(BuiltInParameter bip, StorageType type, Func<object> get) =>
            new Parameter(this, ParamData.Bi(bip, type, null, true), get, null);

        internal MEPSystem System => Doc?.GetElement(SystemIdField) as MEPSystem;

        internal ParamData SetStored(ParamData d) { ParamsDict[d.Key] = d; return d; }

        internal object StoredValue(BuiltInParameter bip) =>
            ParamsDict.TryGetValue(ParamData.KeyOf(null, bip), out var d) ? d.Value : null;

        internal void SetStoredValue(BuiltInParameter bip, StorageType type, object value)
        {
            if (ParamsDict.TryGetValue(ParamData.KeyOf(null, bip), out var d)) d.Value = value;
            else SetStored(ParamData.Bi(bip, type, value));
        }

        // ---------- геометрия ----------

        public BoundingBoxXYZ get_BoundingBox(View view) => ComputeBox();

        /// <summary>
        /// The view passed to get_BoundingBox is ignored, and the box comes from the location
        /// alone: a curve's end points widened by CurveRadius on every axis, or a zero-size box at
        /// a point. Revit uses the element's geometry and, for a given view, its extent in that
        /// view.
        /// </summary>
        internal virtual BoundingBoxXYZ ComputeBox()
        {
            if (CurveField != null && CurveField.IsBound)
            {
                var r = CurveRadius;
                var bb = BoundingBoxXYZ.Of(new[] { CurveField.GetEndPoint(0), CurveField.GetEndPoint(1) });
                bb.Min -= new XYZ(r, r, r);
                bb.Max += new XYZ(r, r, r);
                return bb;
            }
            if (PointField != null) return BoundingBoxXYZ.Of(new[] { PointField });
            return null;
        }

        internal virtual double CurveRadius => 0.0;

        internal virtual void MoveBy(XYZ v)
        {
            if (CurveField != null) CurveField = CurveField.CreateTransformed(Transform.CreateTranslation(v));
            else if (PointField != null) PointField += v;
            else throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
        }

        /// <summary>Элементы, без которых этот не существует (удаляется вместе с ними).</summary>
        internal virtual IEnumerable<ElementId> DependsOn()
        {
            yield return HostIdField;
            yield return OwnerViewIdField;
            if (!(this is ElementType)) yield return TypeIdField;
        }

        // ---------- снимок для отката транзакций ----------

        internal Element CloneState()
        {
            var c = (Element)MemberwiseClone();
            c.ParamsDict = ParamsDict.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            return c;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldsCache = new Dictionary<Type, FieldInfo[]>();

        internal void RestoreState(Element snap)
        {
            if (!FieldsCache.TryGetValue(GetType(), out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                FieldsCache[GetType()] = fields = list.ToArray();
            }
            foreach (var f in fields) f.SetValue(this, f.GetValue(snap));
        }

        // ---------- файл модели ----------

        internal virtual void ReadXml(XElement x)
        {
            NameField = (string)x.Attribute("name");
            var cat = (string)x.Attribute("category");
            if (cat != null) Bic = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), cat);
            TypeIdField = ModelFile.Id(x, "typeId");
            LevelIdField = ModelFile.Id(x, "level");
            HostIdField = ModelFile.Id(x, "host");
            OwnerViewIdField = ModelFile.Id(x, "ownerView");
            SystemIdField = ModelFile.Id(x, "system");
            PinnedField = (bool?)x.Attribute("pinned") ?? false;
            if (x.Attribute("point") != null) PointField = ModelFile.Xyz((string)x.Attribute("point"));
            RotationField = ModelFile.Dbl((string)x.Attribute("rotation") ?? "0");
            if (x.Attribute("curve") != null) CurveField = ModelFile.LineOf((string)x.Attribute("curve"));
            foreach (var p in x.Elements("Param")) SetStored(ModelFile.ReadParam(p));
        }

        internal virtual void WriteXml(XElement x)
        {
            x.SetAttributeValue("name", NameField);
            if (Bic != BuiltInCategory.INVALID) x.SetAttributeValue("category", Bic.ToString());
            ModelFile.SetId(x, "typeId", TypeIdField);
            ModelFile.SetId(x, "level", LevelIdField);
            ModelFile.SetId(x, "host", HostIdField);
            ModelFile.SetId(x, "ownerView", OwnerViewIdField);
            ModelFile.SetId(x, "system", SystemIdField);
            if (PinnedField) x.SetAttributeValue("pinned", "true");
            if (PointField != null) x.SetAttributeValue("point", ModelFile.Str(PointField));
            if (RotationField != 0) x.SetAttributeValue("rotation", ModelFile.Str(RotationField));
            if (CurveField != null) x.SetAttributeValue("curve", ModelFile.Str(CurveField));
            foreach (var p in ParamsDict.Values) x.Add(ModelFile.WriteParam(p));
        }
    }

    public partial class ElementType : Element
    {
        internal ElementType() { }
        /// <summary>
        /// The category name stands in for the family name; in Revit, a type of a loaded family
        /// reports that family's own name.
        /// </summary>
        public virtual string FamilyName => Category?.Name ?? "";

        internal override Parameter Computed(BuiltInParameter bip)
        {
            switch (bip)
            {
                case BuiltInParameter.SYMBOL_NAME_PARAM: return ReadOnly(bip, StorageType.String, () => Name);
                case BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM: return ReadOnly(bip, StorageType.String, () => FamilyName);
                case BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM: return ReadOnly(bip, StorageType.String, () => FamilyName + ": " + Name);
            }
            return base.Computed(bip);
        }
    }

    public abstract partial class Location
    {
        internal readonly Element Owner;
        internal Location(Element owner) { Owner = owner; }

        public bool Move(XYZ translation)
        {
            Owner.Doc.EnsureModifiable();
            Owner.MoveBy(translation);
            return true;
        }
    }

    public partial class LocationPoint : Location
    {
        internal LocationPoint(Element owner) : base(owner) { }

        public XYZ Point
        {
            get => Owner.PointField;
            set { Owner.Doc.EnsureModifiable(); Owner.MoveBy(value - Owner.PointField); }
        }
    }

    public partial class LocationCurve : Location
    {
        internal LocationCurve(Element owner) : base(owner) { }

        public Curve Curve
        {
            get => Owner.CurveField;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                Owner.Doc.EnsureModifiable();
                Owner.CurveField = value;
            }
        }
    }

    public partial class Level : Element
    {
        internal Level() { Bic = BuiltInCategory.OST_Levels; }

        public double Elevation
        {
            get => StoredValue(BuiltInParameter.LEVEL_ELEV) is double d ? d : 0.0;
            set { Doc.EnsureModifiable(); SetStoredValue(BuiltInParameter.LEVEL_ELEV, StorageType.Double, value); }
        }


        internal override Parameter Computed(BuiltInParameter bip) =>
            bip == BuiltInParameter.DATUM_TEXT ? ReadOnly(bip, StorageType.String, () => Name) : base.Computed(bip);
    }

    public partial class SketchPlane : Element
    {
        internal XYZ NormalField = XYZ.BasisZ;

        internal SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane)
        {
            var sp = new SketchPlane { PointField = plane.Origin, NormalField = plane.Normal, NameField = "<Не связано>" };
            document.AddNew(sp);
            return sp;
        }

        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(NormalField, PointField ?? XYZ.Zero);

        internal override BoundingBoxXYZ ComputeBox() => null;

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            if (x.Attribute("normal") != null) NormalField = ModelFile.Xyz((string)x.Attribute("normal"));
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("normal", ModelFile.Str(NormalField));
        }
    }

    public partial class CurveElement : Element
    {
        internal ElementId SketchPlaneIdField = ElementId.InvalidElementId;

        internal CurveElement() { Bic = BuiltInCategory.OST_Lines; }

        public Curve GeometryCurve
        {
            get => CurveField;
            // There is no check that the curve lies in the element's sketch plane; Revit throws an
            // ArgumentException for a curve outside it.
            set { Doc.EnsureModifiable(); CurveField = value; }
        }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            SketchPlaneIdField = ModelFile.Id(x, "sketchPlane");
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "sketchPlane", SketchPlaneIdField);
        }
    }

    public partial class ModelCurve : CurveElement { internal ModelCurve() { } }
    public partial class ModelLine : ModelCurve { internal ModelLine() { } }
    public partial class DetailCurve : CurveElement { internal DetailCurve() { } }
    public partial class DetailLine : DetailCurve { internal DetailLine() { } }
}
