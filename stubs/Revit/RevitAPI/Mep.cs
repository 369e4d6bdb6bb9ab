// Stand-in for Autodesk Revit's API (RevitAPI.dll): MEP – systems, pipes, connectors, fittings, pipe insulation.
// Connections are kept by the document as pairs of (element id, connector index). See stubs/Revit/README.md.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        private readonly Element _owner;
        internal Connector(Element owner, int index) { _owner = owner; Id = index; }

        public Element Owner => _owner;
        public int Id { get; }

        /// <summary>
        /// This stub only ever reports piping or undefined, judged from the owner's class and
        /// category. Revit takes the domain from the connector itself and also reports HVAC,
        /// electrical and cable-tray domains.
        /// </summary>
        public Domain Domain =>
            _owner is MEPCurve || (_owner is FamilyInstance && _owner.Bic != BuiltInCategory.INVALID
                                   && (_owner.Bic == BuiltInCategory.OST_PipeFitting || _owner.Bic == BuiltInCategory.OST_PipeAccessory
                                       || _owner.Bic == BuiltInCategory.OST_PlumbingFixtures || _owner.Bic == BuiltInCategory.OST_Sprinklers
                                       || _owner.Bic == BuiltInCategory.OST_MechanicalEquipment))
                ? Domain.DomainPiping
                : Domain.DomainUndefined;

        public XYZ Origin =>
            _owner is MEPCurve c ? c.CurveField.GetEndPoint(Id) : ((FamilyInstance)_owner).ConnectorOrigin(Id);

        private IEnumerable<(long, int, long, int)> Links =>
            _owner.Doc.Connections.Where(k => k.Item1 == _owner.IdField.Value && k.Item2 == Id);


        public ConnectorSet AllRefs =>
            new ConnectorSet(Links.Select(k => new Connector(_owner.Doc.GetElement(new ElementId(k.Item3)), k.Item4)));
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly Element _owner;
        private readonly IEnumerable<int> _indices;
        internal ConnectorManager(Element owner, IEnumerable<int> indices) { _owner = owner; _indices = indices; }

        public ConnectorSet Connectors => new ConnectorSet(_indices.Select(i => new Connector(_owner, i)));
    }

    public partial class MEPModel
    {
        internal readonly FamilyInstance Owner;
        internal MEPModel(FamilyInstance owner) { Owner = owner; }

        public ConnectorManager ConnectorManager =>
            Owner.ConnectorsField.Count == 0 ? null : new ConnectorManager(Owner, Owner.ConnectorsField.Select(c => c.Index).ToList());
    }

    public partial class MEPCurve : Element
    {
        internal MEPCurve() { }

        public ConnectorManager ConnectorManager => new ConnectorManager(this, new[] { 0, 1 });
        public MEPSystem MEPSystem => System;

        public virtual double Diameter
        {
            get => StoredValue(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM) is double d ? d : 0.0;
            set { Doc.EnsureModifiable(); SetStoredValue(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, value); }
        }

        internal override double CurveRadius => Diameter / 2.0;
    }

    public partial class MEPCurveType : ElementType
    {
        internal ElementId SegmentIdField = ElementId.InvalidElementId;

        internal MEPCurveType() { }

        /// <summary>Настройки трассировки: одно правило «Сегменты» — сегмент типа (атрибут segment в файле).</summary>
        public RoutingPreferenceManager RoutingPreferenceManager => new RoutingPreferenceManager(this);

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            SegmentIdField = ModelFile.Id(x, "segment");
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "segment", SegmentIdField);
        }
    }

    public partial class RoutingPreferenceRule
    {
        internal RoutingPreferenceRule(ElementId partId) { MEPPartId = partId; }
        public ElementId MEPPartId { get; }
    }

    public partial class RoutingPreferenceManager
    {
        private readonly MEPCurveType _type;
        internal RoutingPreferenceManager(MEPCurveType type) { _type = type; }

        /// <summary>
        /// This stub has at most one rule, in the Segments group, built from the type's segment
        /// attribute, and every other group has none. A Revit pipe type keeps its own list of rules
        /// for each group, such as elbows, junctions and transitions.
        /// </summary>
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) =>
            groupType == RoutingPreferenceRuleGroupType.Segments && _type.SegmentIdField != ElementId.InvalidElementId ? 1 : 0;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            if (index < 0 || index >= GetNumberOfRules(groupType))
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            return new RoutingPreferenceRule(_type.SegmentIdField);
        }
    }

    public partial class MEPSize
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
    }

    /// <summary>Сегмент: материал и типоразмеры (в файле — атрибут material и дочерние Size nominal/inner/outer, футы).</summary>
    public partial class Segment : ElementType
    {
        internal ElementId MaterialIdField = ElementId.InvalidElementId;
        internal List<MEPSize> SizesField = new List<MEPSize>();

        internal Segment() { }

        public ElementId MaterialId => MaterialIdField;
        public ICollection<MEPSize> GetSizes() => SizesField.OrderBy(z => z.NominalDiameter).ToList();

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            MaterialIdField = ModelFile.Id(x, "material");
            SizesField = x.Elements("Size").Select(z => new MEPSize(ModelFile.Dbl((string)z.Attribute("nominal")),
                ModelFile.Dbl((string)z.Attribute("inner") ?? (string)z.Attribute("nominal")),
                ModelFile.Dbl((string)z.Attribute("outer") ?? (string)z.Attribute("nominal")))).ToList();
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "material", MaterialIdField);
            foreach (var z in SizesField)
                x.Add(new XElement("Size", new XAttribute("nominal", ModelFile.Str(z.NominalDiameter)),
                    new XAttribute("inner", ModelFile.Str(z.InnerDiameter)), new XAttribute("outer", ModelFile.Str(z.OuterDiameter))));
        }
    }

    public partial class Material : Element
    {
        internal Material() { Bic = BuiltInCategory.OST_Materials; }
    }

    public partial class MEPSystem : Element { internal MEPSystem() { } }

    public partial class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }

        public string Abbreviation
        {
            get => StoredValue(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM) as string ?? "";
            set { Doc.EnsureModifiable(); SetStoredValue(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, StorageType.String, value); }
        }
    }

    public abstract partial class InsulationLiningBase : Element
    {
        internal InsulationLiningBase() { }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId) =>
            document.AllElements().OfType<PipeInsulation>().Where(i => i.HostIdField == elementId).Select(i => i.Id).ToList();

        /// <summary>
        /// This stub gives insulation the host's bounding box unchanged, without adding the
        /// thickness. In Revit, insulation has its own geometry around the host, so its box is
        /// larger.
        /// </summary>
        internal override BoundingBoxXYZ ComputeBox() => Doc.GetElement(HostIdField)?.get_BoundingBox(null);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeSegment : Segment
    {
        internal PipeSegment() { Bic = BuiltInCategory.OST_PipeSegments; }
    }

    public partial class PipeType : MEPCurveType
    {
        internal PipeType() { Bic = BuiltInCategory.OST_PipeCurves; }
    }

    public partial class PipingSystemType : MEPSystemType
    {
        internal PipingSystemType() { Bic = BuiltInCategory.OST_PipingSystem; }
    }

    public partial class PipingSystem : MEPSystem
    {
        internal PipingSystem() { Bic = BuiltInCategory.OST_PipingSystem; }

        internal override Parameter Computed(BuiltInParameter bip) =>
            bip == BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM || bip == BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM
                ? (bip == BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM
                    ? ReadOnly(bip, StorageType.ElementId, () => TypeIdField)
                    : ReadOnly(bip, StorageType.String, () => (Doc.GetElement(TypeIdField) as MEPSystemType)?.Abbreviation))
                : base.Computed(bip);
    }

    public partial class Pipe : MEPCurve
    {
        internal Pipe() { Bic = BuiltInCategory.OST_PipeCurves; }
    }

    public partial class PipeInsulationType : ElementType
    {
        internal PipeInsulationType() { Bic = BuiltInCategory.OST_PipeInsulations; }
    }

    public partial class PipeInsulation : InsulationLiningBase
    {
        internal PipeInsulation() { Bic = BuiltInCategory.OST_PipeInsulations; }

        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double Thickness)
        {
            document.EnsureModifiable();
            var host = document.GetElement(pipeOrContentElementId);
            if (!(host is Pipe) && !(host is FamilyInstance))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be insulated.");
            if (!(document.GetElement(pipeInsulationTypeId) is PipeInsulationType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("pipeInsulationTypeId is not a pipe insulation type.");
            if (GetInsulationIds(document, pipeOrContentElementId).Count > 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element already has insulation.");
            if (Thickness <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(Thickness));
            var ins = new PipeInsulation
            {
                HostIdField = pipeOrContentElementId, TypeIdField = pipeInsulationTypeId,
                LevelIdField = host.LevelIdField, SystemIdField = host.SystemIdField,
            };
            ins.SetStored(ParamData.Bi(BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE, StorageType.Double, Thickness));
            return document.AddNew(ins);
        }
    }
}
