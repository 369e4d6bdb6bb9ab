// Stand-in for Autodesk Revit's API (RevitAPI.dll): views, sheets, viewports, schedules and their sheet instances.
// Sizes on a sheet are computed in paper feet: view crop box / scale, title block size, schedule rows. See stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        internal ViewType ViewTypeField = ViewType.Undefined;
        internal bool TemplateField;
        internal ElementId TemplateIdField = ElementId.InvalidElementId;
        internal int ScaleField = 100;
        internal ElementId SketchPlaneIdField = ElementId.InvalidElementId;
        internal BoundingBoxXYZ CropBoxField;

        internal View() { Bic = BuiltInCategory.OST_Views; }

        public ViewType ViewType => ViewTypeField;
        public bool IsTemplate => TemplateField;

        public ElementId ViewTemplateId
        {
            get => TemplateIdField;
            // The setter takes any id without checking that it names a template suited to this
            // view, whereas Revit throws for an unsuitable template.
            set { Doc.EnsureModifiable(); TemplateIdField = value ?? ElementId.InvalidElementId; }
        }

        public int Scale
        {
            get => ScaleField;
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(Scale));
                Doc.EnsureModifiable();
                ScaleField = value;
            }
        }

        public SketchPlane SketchPlane
        {
            get => Doc.GetElement(SketchPlaneIdField) as SketchPlane;
            set { Doc.EnsureModifiable(); SketchPlaneIdField = value?.Id ?? ElementId.InvalidElementId; }
        }

        public BoundingBoxXYZ CropBox
        {
            get => CropBoxField?.Copy();
            set { Doc.EnsureModifiable(); CropBoxField = value?.Copy(); }
        }

        public Level GenLevel => Doc.GetElement(LevelIdField) as Level;

        public virtual XYZ ViewDirection => XYZ.BasisZ;
        public virtual XYZ UpDirection => XYZ.BasisY;
        public virtual XYZ RightDirection => UpDirection.CrossProduct(ViewDirection).Normalize();
        public XYZ Origin => new XYZ(0, 0, GenLevel?.Elevation ?? 0.0);

        /// <summary>Размер вида на бумаге: рамка подрезки, делённая на масштаб, с центром в начале координат.</summary>
        public virtual BoundingBoxUV Outline
        {
            get
            {
                if (CropBoxField == null) return new BoundingBoxUV(0, 0, 0, 0);
                double w = (CropBoxField.Max.X - CropBoxField.Min.X) / ScaleField, h = (CropBoxField.Max.Y - CropBoxField.Min.Y) / ScaleField;
                return new BoundingBoxUV(-w / 2, -h / 2, w / 2, h / 2);
            }
        }

        internal bool IsModelView =>
            ViewTypeField == ViewType.FloorPlan || ViewTypeField == ViewType.CeilingPlan || ViewTypeField == ViewType.EngineeringPlan
            || ViewTypeField == ViewType.AreaPlan || ViewTypeField == ViewType.Elevation || ViewTypeField == ViewType.Section
            || ViewTypeField == ViewType.Detail || ViewTypeField == ViewType.ThreeD;

        internal override BoundingBoxXYZ ComputeBox() => null;

        internal override void MoveBy(XYZ v) => throw new Autodesk.Revit.Exceptions.ArgumentException("A view cannot be moved.");

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            if (x.Attribute("viewType") != null) ViewTypeField = (ViewType)Enum.Parse(typeof(ViewType), (string)x.Attribute("viewType"));
            TemplateField = (bool?)x.Attribute("template") ?? false;
            TemplateIdField = ModelFile.Id(x, "templateId");
            ScaleField = (int?)x.Attribute("scale") ?? 100;
            SketchPlaneIdField = ModelFile.Id(x, "sketchPlane");
            if (x.Attribute("cropBox") != null)
            {
                var pts = ((string)x.Attribute("cropBox")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                CropBoxField = new BoundingBoxXYZ { Min = ModelFile.Xyz(pts[0]), Max = ModelFile.Xyz(pts[1]) };
            }
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("viewType", ViewTypeField.ToString());
            if (TemplateField) x.SetAttributeValue("template", "true");
            ModelFile.SetId(x, "templateId", TemplateIdField);
            x.SetAttributeValue("scale", ScaleField);
            ModelFile.SetId(x, "sketchPlane", SketchPlaneIdField);
            if (CropBoxField != null) x.SetAttributeValue("cropBox", ModelFile.Str(CropBoxField.Min) + " " + ModelFile.Str(CropBoxField.Max));
        }
    }

    public partial class View3D : View
    {
        internal XYZ ViewDirField = new XYZ(1, -1, 1).Normalize();   // юго-восточная изометрия: на зрителя
        internal bool PerspectiveField;

        internal View3D() { ViewTypeField = ViewType.ThreeD; }

        public bool IsPerspective => PerspectiveField;
        public override XYZ ViewDirection => ViewDirField;
        public override XYZ UpDirection => (XYZ.BasisZ - ViewDirField * XYZ.BasisZ.DotProduct(ViewDirField)).Normalize();

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            PerspectiveField = (bool?)x.Attribute("perspective") ?? false;
            if (x.Attribute("viewDirection") != null) ViewDirField = ModelFile.Xyz((string)x.Attribute("viewDirection")).Normalize();
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            if (PerspectiveField) x.SetAttributeValue("perspective", "true");
            x.SetAttributeValue("viewDirection", ModelFile.Str(ViewDirField));
        }
    }

    public partial class ViewDrafting : View
    {
        internal ViewDrafting() { ViewTypeField = ViewType.DraftingView; }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType vft) || vft.ViewFamily != ViewFamily.Drafting)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view family type.");
            document.EnsureModifiable();
            int n = document.AllElements().OfType<ViewDrafting>().Count() + 1;
            return document.AddNew(new ViewDrafting { TypeIdField = viewFamilyTypeId, NameField = "Чертежный вид " + n });
        }
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamily ViewFamilyField = ViewFamily.Invalid;
        internal ViewFamilyType() { }

        public ViewFamily ViewFamily => ViewFamilyField;

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            if (x.Attribute("viewFamily") != null) ViewFamilyField = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)x.Attribute("viewFamily"));
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            x.SetAttributeValue("viewFamily", ViewFamilyField.ToString());
        }
    }

    public partial class ViewSheet : View
    {
        internal ViewSheet() { ViewTypeField = ViewType.DrawingSheet; Bic = BuiltInCategory.OST_Sheets; ScaleField = 1; }

        public string SheetNumber
        {
            get => StoredValue(BuiltInParameter.SHEET_NUMBER) as string ?? "";
            set
            {
                if (string.IsNullOrEmpty(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number is empty.");
                if (Doc.AllElements().OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                Doc.EnsureModifiable();
                SetStoredValue(BuiltInParameter.SHEET_NUMBER, StorageType.String, value);
            }
        }

        internal FamilyInstance TitleBlock =>
            Doc.AllElements().OfType<FamilyInstance>().FirstOrDefault(e => e.OwnerViewIdField == Id && e.Bic == BuiltInCategory.OST_TitleBlocks);

        /// <summary>Лист на бумаге: габарит основной надписи.</summary>
        public override BoundingBoxUV Outline
        {
            get
            {
                var bb = TitleBlock?.get_BoundingBox(this);
                return bb == null ? new BoundingBoxUV(0, 0, 0, 0) : new BoundingBoxUV(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
            }
        }

        /// <summary>Новый лист с экземпляром основной надписи в (0,0,0); номер — следующий свободный.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.EnsureModifiable();
            var tb = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (titleBlockTypeId != ElementId.InvalidElementId && (tb == null || tb.Bic != BuiltInCategory.OST_TitleBlocks))
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");

            var used = new HashSet<string>(document.AllElements().OfType<ViewSheet>().Select(s => s.SheetNumber));
            int n = 1;
            while (used.Contains(n.ToString())) n++;
            var sheet = document.AddNew(new ViewSheet { NameField = "Без имени" });
            sheet.SetStoredValue(BuiltInParameter.SHEET_NUMBER, StorageType.String, n.ToString());

            if (tb != null)
            {
                tb.ActiveField = true;   // основная надпись на листе делает тип активным
                var inst = FamilyInstance.Place(document, XYZ.Zero, tb, null, null, sheet.Id);
                foreach (var bip in new[] { BuiltInParameter.SHEET_WIDTH, BuiltInParameter.SHEET_HEIGHT })
                    if (tb.StoredValue(bip) is double v && inst.StoredValue(bip) == null)
                        inst.SetStoredValue(bip, StorageType.Double, v);
            }
            return sheet;
        }
    }

    public partial class ScheduleDefinition
    {
        internal ScheduleDefinition(ElementId categoryId, bool isKey) { CategoryId = categoryId; IsKeySchedule = isKey; }
        public ElementId CategoryId { get; }
        public bool IsKeySchedule { get; }
    }

    public partial class TableView : View { internal TableView() { } }

    public partial class ViewSchedule : TableView
    {
        internal BuiltInCategory ScheduleBic = BuiltInCategory.INVALID;
        internal bool KeyField;
        internal int? RowsField;
        internal double? WidthField;

        internal ViewSchedule() { ViewTypeField = ViewType.Schedule; }

        public ScheduleDefinition Definition => new ScheduleDefinition(
            ScheduleBic == BuiltInCategory.INVALID ? ElementId.InvalidElementId : new ElementId(ScheduleBic), KeyField);

        internal const double HeaderMm = 15, RowMm = 8, DefaultWidthMm = 185;

        /// <summary>Строк в теле: заданные в файле, иначе — по числу элементов категории спецификации.</summary>
        internal int BodyRows => RowsField ?? Doc.AllElements().Count(e => !(e is ElementType) && ScheduleBic != BuiltInCategory.INVALID && e.Bic == ScheduleBic);

        /// <summary>Размер на листе (футы): ширина из файла или 185 мм; высота — шапка 15 мм + 8 мм на строку.</summary>
        internal (double W, double H) PaperSize =>
            (WidthField ?? DefaultWidthMm / 304.8, (HeaderMm + RowMm * BodyRows) / 304.8);

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            if (x.Attribute("scheduleCategory") != null) ScheduleBic = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)x.Attribute("scheduleCategory"));
            KeyField = (bool?)x.Attribute("keySchedule") ?? false;
            RowsField = (int?)x.Attribute("rows");
            if (x.Attribute("width") != null) WidthField = ModelFile.Dbl((string)x.Attribute("width"));
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            if (ScheduleBic != BuiltInCategory.INVALID) x.SetAttributeValue("scheduleCategory", ScheduleBic.ToString());
            if (KeyField) x.SetAttributeValue("keySchedule", "true");
            if (RowsField.HasValue) x.SetAttributeValue("rows", RowsField.Value);
            if (WidthField.HasValue) x.SetAttributeValue("width", ModelFile.Str(WidthField.Value));
        }
    }

    public partial class Viewport : Element
    {
        internal ElementId ViewIdField = ElementId.InvalidElementId;

        internal Viewport() { Bic = BuiltInCategory.OST_Viewports; }


        public XYZ GetBoxCenter() => PointField;

        public Outline GetBoxOutline()
        {
            var o = (Doc.GetElement(ViewIdField) as View)?.Outline ?? new BoundingBoxUV(0, 0, 0, 0);
            return new Outline(PointField + new XYZ(o.Min.U, o.Min.V, 0), PointField + new XYZ(o.Max.U, o.Max.V, 0));
        }

        internal override BoundingBoxXYZ ComputeBox()
        {
            var o = GetBoxOutline();
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Concat(new[] { ViewIdField });

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(viewId) is View v)) return false;
            if (v is ViewSheet || v is ViewSchedule || v.IsTemplate) return false;
            // Any view already in a viewport is refused here, legends included; Revit lets one
            // legend view be placed on several sheets.
            return !document.AllElements().OfType<Viewport>().Any(p => p.ViewIdField == viewId);
        }

        /// <summary>Вид на лист: центр видового экрана в точке.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            document.EnsureModifiable();
            return document.AddNew(new Viewport { OwnerViewIdField = viewSheetId, ViewIdField = viewId, PointField = point });
        }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            ViewIdField = ModelFile.Id(x, "viewId");
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "viewId", ViewIdField);
        }
    }

    public partial class ScheduleSheetInstance : Element
    {
        internal ElementId ScheduleIdField = ElementId.InvalidElementId;

        internal ScheduleSheetInstance() { Bic = BuiltInCategory.OST_ScheduleGraphics; }


        internal override BoundingBoxXYZ ComputeBox()
        {
            var s = Doc.GetElement(ScheduleIdField) as ViewSchedule;
            if (s == null || PointField == null) return null;
            // The size on the sheet comes from a fixed 15 mm header and 8 mm per row, not from the
            // schedule's actual fields and formatting as in Revit.
            var (w, h) = s.PaperSize;
            return new BoundingBoxXYZ { Min = new XYZ(PointField.X, PointField.Y - h, PointField.Z), Max = new XYZ(PointField.X + w, PointField.Y, PointField.Z) };
        }

        internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Concat(new[] { ScheduleIdField });

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule)) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            document.EnsureModifiable();
            return document.AddNew(new ScheduleSheetInstance { OwnerViewIdField = viewSheetId, ScheduleIdField = scheduleId, PointField = origin });
        }

        internal override void ReadXml(XElement x)
        {
            base.ReadXml(x);
            ScheduleIdField = ModelFile.Id(x, "viewId");
        }

        internal override void WriteXml(XElement x)
        {
            base.WriteXml(x);
            ModelFile.SetId(x, "viewId", ScheduleIdField);
        }
    }
}
