/*
 * Lets the user tick non-template 3D views in a dialog, then creates one sheet per ticked view
 * inside a single transaction. For each view, it converts the crop box to paper size and picks the
 * smallest title block that fits with a 10% margin. It then places the view as a viewport, moved
 * so its box is centred on the sheet outline that GetSheetCenter computes. A view without a crop
 * box, or whose placement throws, is reported and skipped. A project with no title blocks rolls
 * everything back.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFen
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateSheetsFrom3DViewsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            Document doc = uiapp.ActiveUIDocument.Document;

            // Templates are left out and the list is sorted by name, so the dialog shows names
            // alphabetically and the lookup by name below searches in that same order.
            var view3Dlist = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate)
                .OrderBy(v => v.Name)
                .ToList();

            if (view3Dlist.Count == 0)
            {
                MessageBox.Show("В проекте нет 3D видов.", "ZalnoFen");
                return Result.Cancelled;
            }

            using (var dlg = new Form())
            {
                dlg.Text = "Выбор 3D видов";
                dlg.Width = 400;
                dlg.Height = 500;
                dlg.StartPosition = FormStartPosition.CenterScreen;

                var listBox = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                foreach (var v in view3Dlist)
                    listBox.Items.Add(v.Name, false);

                var okButton = new Button { Text = "Создать листы", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                dlg.Controls.Add(listBox);
                dlg.Controls.Add(okButton);

                if (dlg.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;

                var selectedNames = listBox.CheckedItems.Cast<string>().ToList();
                if (selectedNames.Count == 0)
                    return Result.Cancelled;

                using (Transaction t = new Transaction(doc, "Создание листов с 3D видами"))
                {
                    t.Start();

                    var familySymbols = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .ToList();

                    if (familySymbols.Count == 0)
                    {
                        MessageBox.Show("В проекте нет форматов листов.", "ZalnoFen");
                        t.RollBack();
                        return Result.Failed;
                    }

                    foreach (var name in selectedNames)
                    {
                        // Checked items are the name strings added to the list, so the view is
                        // found again by name; when two views share a name, the first in sorted
                        // order is used for both.
                        var v3D = view3Dlist.First(v => v.Name == name);
                        BoundingBoxXYZ bbox = v3D.CropBox;
                        if (bbox == null)
                        {
                            MessageBox.Show($"У вида {v3D.Name} не задана граница (CropBox).", "ZalnoFen");
                            continue;
                        }

                        // Dividing the crop box size by the view scale gives the paper size in
                        // internal units (feet); only X and Y are used. Example: 30 ft wide at
                        // scale 100 gives 0.3 ft, which converts to 91.44 mm.
                        XYZ delta = (bbox.Max - bbox.Min) / v3D.Scale; // кадр в модели, формат на бумаге
                        double widthMm = UnitUtils.ConvertFromInternalUnits(delta.X, UnitTypeId.Millimeters);
                        double heightMm = UnitUtils.ConvertFromInternalUnits(delta.Y, UnitTypeId.Millimeters);

                        // Types whose width and height both reach 110% of the needed size are
                        // ranked by area. The rest, including types without size parameters, rank
                        // as double.MaxValue, so when nothing fits, the first type in collector
                        // order wins. Example: a 91.44 x 60 mm view needs at least 100.58 x 66 mm.
                        FamilySymbol best = familySymbols
                            .OrderBy(tb =>
                            {
                                double w = double.MaxValue, h = double.MaxValue;
                                Parameter pw = tb.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                                Parameter ph = tb.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                                if (pw != null && ph != null)
                                {
                                    w = UnitUtils.ConvertFromInternalUnits(pw.AsDouble(), UnitTypeId.Millimeters);
                                    h = UnitUtils.ConvertFromInternalUnits(ph.AsDouble(), UnitTypeId.Millimeters);
                                }
                                if (w >= widthMm * 1.1 && h >= heightMm * 1.1)
                                    return w * h;
                                return double.MaxValue;
                            })
                            .FirstOrDefault();

                        if (best == null)
                            best = familySymbols.First();

                        // A family symbol must be active before a sheet can be created from it.
                        if (!best.IsActive)
                            best.Activate();

                        ViewSheet vs = ViewSheet.Create(doc, best.Id);
                        vs.Name = v3D.Name;
                        // The sheet number is the first five hex digits of a new GUID,
                        // upper-cased; for example, a GUID beginning 3f9a1c gives 3F9A1.
                        vs.SheetNumber = Guid.NewGuid().ToString("N").Substring(0, 5).ToUpper();

                        try
                        {
                            XYZ sheetCenter = GetSheetCenter(vs);
                            Viewport vp = Viewport.Create(doc, vs.Id, v3D.Id, sheetCenter);
                            // The point given to Viewport.Create need not equal the box centre, so
                            // the viewport is moved by the gap between them. Example: sheet centre
                            // (1.0, 0.7) and box centre (1.2, 0.6) give a move of (-0.2, 0.1).
                            XYZ boxCenterBefore = vp.GetBoxCenter();
                            XYZ vector = sheetCenter - boxCenterBefore;
                            ElementTransformUtils.MoveElement(doc, vp.Id, vector);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Ошибка при вставке вида {v3D.Name}: {ex.Message}", "ZalnoFen");
                            // Removes the sheet just created so a failed view leaves no empty
                            // sheet; the loop then continues with the next view.
                            doc.Delete(vs.Id);
                        }
                    }

                    // One commit makes all created sheets a single undo step.
                    t.Commit();
                }
            }

            return Result.Succeeded;
        }

        private XYZ GetSheetCenter(ViewSheet sheet)
        {
            // Returns the midpoint of the sheet outline in sheet UV coordinates at Z = 0; for
            // example, an outline from (0, 0) to (0.97, 1.38) gives (0.485, 0.69).
            var outline = sheet.Outline;
            double x = (outline.Max.U + outline.Min.U) / 2.0;
            double y = (outline.Max.V + outline.Min.V) / 2.0;
            return new XYZ(x, y, 0);
        }
    }
}
