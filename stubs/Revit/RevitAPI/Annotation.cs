// Stand-in for Autodesk Revit's API (RevitAPI.dll): tags and text notes (view-specific elements). See stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag : Element
    {
        internal ElementId TaggedIdField = ElementId.InvalidElementId;
        internal bool HasLeaderField;
        internal LeaderEndCondition LeaderEndField = LeaderEndCondition.Attached;
        internal TagOrientation OrientationField = TagOrientation.Horizontal;

        internal IndependentTag() { }

        public bool HasLeader
        {
            get => HasLeaderField;
            set { Doc.EnsureModifiable(); HasLeaderField = value; }
        }

        public LeaderEndCondition LeaderEndCondition
        {
            get => LeaderEndField;
            set
            {
                if (!HasLeaderField) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
                Doc.EnsureModifiable();
                LeaderEndField = value;
            }
        }

        public ElementId TaggedLocalElementId => TaggedIdField;

        internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Concat(new[] { TaggedIdField });

        // категория марки по категории элемента
        private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategoryOf = new Dictionary<BuiltInCategory, BuiltInCategory>
        {
            { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeTags },
            { BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeFittingTags },
            { BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeAccessoryTags },
            { BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_SprinklerTags },
            { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_GenericModelTags },
            { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags },
            { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags },
        };

        /// <summary>Марка по категории: тип — первый тип марок категории элемента.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var target = document.GetElement(referenceToTag) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("referenceToTag does not refer to an element.");
            // Only the seven element categories listed in TagCategoryOf can be tagged here, and
            // the tagMode argument is ignored, so every call tags by category. Revit also tags
            // many other categories, such as walls and doors, and uses tagMode to choose
            // multi-category or material tags.
            if (!TagCategoryOf.TryGetValue(target.Bic, out var tagBic))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be tagged by category.");
            // The first loaded tag type of the matching category is taken, which need not be the
            // category's default tag type that Revit uses.
            var type = document.AllElements().OfType<FamilySymbol>().FirstOrDefault(s => s.Bic == tagBic)
                       ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for the category of the element.");
            return Create(document, type.Id, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var type = document.GetElement(tagTypeId) as FamilySymbol ?? throw new Autodesk.Revit.Exceptions.ArgumentException("tagTypeId is not a tag type.");
            var view = document.GetElement(ownerDBViewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("ownerDBViewId is not a view.");
            if (!view.IsModelView) throw new Autodesk.Revit.Exceptions.ArgumentException("Tags cannot be placed in this view.");
            var target = document.GetElement(referenceToTag) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("referenceToTag does not refer to an element.");
            document.EnsureModifiable();
            return document.AddNew(new IndependentTag
            {
                Bic = type.Bic, TypeIdField = tagTypeId, OwnerViewIdField = view.Id, TaggedIdField = target.Id,
                HasLeaderField = addLeader, OrientationField = tagOrientation, PointField = pnt,
            });
        }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            TaggedIdField = ModelFile.Id(x, "tagged");
            HasLeaderField = (bool?)x.Attribute("hasLeader") ?? false;
            if (x.Attribute("leaderEnd") != null) LeaderEndField = (LeaderEndCondition)Enum.Parse(typeof(LeaderEndCondition), (string)x.Attribute("leaderEnd"));
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "tagged", TaggedIdField);
            x.SetAttributeValue("hasLeader", HasLeaderField ? "true" : "false");
            x.SetAttributeValue("leaderEnd", LeaderEndField.ToString());
        }
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType() { Bic = BuiltInCategory.OST_TextNotes; }
    }

    public partial class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
    }

    public partial class TextElement : Element
    {
        internal string TextField = "";
        internal HorizontalTextAlignment HAlignField = HorizontalTextAlignment.Left;
        internal VerticalTextAlignment VAlignField = VerticalTextAlignment.Top;

        internal TextElement() { }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            TextField = (string)x.Attribute("text") ?? "";
            if (x.Attribute("hAlign") != null) HAlignField = (HorizontalTextAlignment)Enum.Parse(typeof(HorizontalTextAlignment), (string)x.Attribute("hAlign"));
            if (x.Attribute("vAlign") != null) VAlignField = (VerticalTextAlignment)Enum.Parse(typeof(VerticalTextAlignment), (string)x.Attribute("vAlign"));
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("text", TextField);
            x.SetAttributeValue("hAlign", HAlignField.ToString());
            x.SetAttributeValue("vAlign", VAlignField.ToString());
        }
    }

    public partial class TextNote : TextElement
    {
        internal TextNote() { Bic = BuiltInCategory.OST_TextNotes; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(viewId) is View view) || view.ViewType == ViewType.ThreeD || view is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view that can hold text notes.");
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a text note type.");
            if (string.IsNullOrEmpty(text))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The text is empty.");
            document.EnsureModifiable();
            return document.AddNew(new TextNote
            {
                OwnerViewIdField = viewId, TypeIdField = options.TypeId, PointField = position, TextField = text ?? "",
                HAlignField = options.HorizontalAlignment, VAlignField = options.VerticalAlignment, RotationField = options.Rotation,
            });
        }
    }
}
