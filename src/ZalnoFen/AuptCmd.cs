/*
 * Places sprinkler family instances inside a closed outline drawn with the selected model or
 * detail lines. Execute stitches the selected curves into a loop and projects it onto a local U/V
 * frame aligned with the first curve. It then finds the room and level under the outline's
 * bounding-box centre and asks for Smax. Rows spread across the whole V range get U positions
 * along each row's inside chords, and columns spread across the U range get V positions along each
 * column's chords, all with the same fixed wall offset. The two point sets are merged with edge
 * priority and an Smin spacing, and the survivors are created in one transaction at level
 * elevation plus 1 m. All lengths are kept in feet once converted.
 */
#pragma warning disable CS8632

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using VK_Core.Compat;

namespace ZalnoFen
{
    /// <summary>
    /// Manual transaction mode is required because Execute opens and commits its own Transaction
    /// around the placement loop.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AuptCmd : IExternalCommand
    {
        // --- Единицы/параметры (СП 485) ---
        private const double FT_PER_M = 3.280839895;
        /// <summary>
        /// Converts metres to Revit internal feet. For example, M(1.5) is about 4.921 ft, which
        /// becomes Edge_ft and Smin_ft.
        /// </summary>
        private static double M(double m) => m * FT_PER_M;

        private const double EDGE_M = 1.5;     // ОТСТУП ОТ ВСЕХ СТЕН (фиксированный)
        /// <summary>
        /// A vertex of the outline in the local frame: U runs along the first curve's direction and
        /// V is perpendicular to it in plan.
        /// </summary>
        private class UVpt { public double U, V; public UVpt(double u, double v) { U = u; V = v; } }
        /// <summary>
        /// One inside interval of a row at fixed V, from L to R in U. It is produced by
        /// HorizontalSegments from sorted crossings taken in pairs.
        /// </summary>
        private struct SegH { public double L, R; public SegH(double l, double r) { L = l; R = r; } }
        /// <summary>
        /// One inside interval of a column at fixed U, from B to T in V, produced by
        /// VerticalSegments.
        /// </summary>
        private struct SegV { public double B, T; public SegV(double b, double t) { B = b; T = t; } }
        /// <summary>
        /// A packed position on a line. isEdge marks the first and last positions, which sit at the
        /// wall offset. edgeType carries 'H' or 'V' on edge items and '\0' on interior ones, and
        /// MergeWithEdgePriority uses it to pick the wall distance it measures.
        /// </summary>
        private struct PackItem
        {
            public double pos; public bool isEdge; public char edgeType;
            public PackItem(double p, bool e, char t) { pos = p; isEdge = e; edgeType = t; }
        }
        private const double S_MIN_M = 1.5;    // Smin (выравнивание)


        // Смещение высоты: уровень помещения + 1 м
        private const double ROOM_Z_OFFSET_M = 1.0;
        /// <summary>
        /// Every early exit shows a message or silently returns Cancelled before any transaction
        /// starts, so a cancelled run leaves the model untouched.
        /// </summary>
        public Result Execute(ExternalCommandData c, ref string message, ElementSet elements)
        {
            UIDocument uidoc = c.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View active = doc.ActiveView;
            var view3d = active as View3D;

            // Запрет только для перспективных 3D
            if (view3d != null && view3d.IsPerspective)
            {
                TaskDialog.Show("АУПТ", "В перспективном 3D размещение не поддерживается.");
                return Result.Cancelled;
            }

            // 1) Контур (выделенные Model/Detail линии)
            CurveLoop loop = GetSelectedLoop2D(uidoc, doc);
            if (loop == null)
            {
                TaskDialog.Show("АУПТ", "Выделите замкнутые линии (Model/Detail) и запустите снова.");
                return Result.Cancelled;
            }

            // 2) Метрическая ось (по направлению первой линии)
            PlaneFromLoop(loop, out XYZ origin, out XYZ xdir, out XYZ ydir);

            // 3) Полигон и центр bbox (для подбора помещения)
            var poly = LoopToUV(loop, origin, xdir, ydir);
            // A loop that collapses to fewer than three distinct U/V points has no area to fill,
            // so the command ends without a message.
            if (poly.Count < 3) return Result.Cancelled;

            double uMid = 0.5 * (poly.Min(p => p.U) + poly.Max(p => p.U));
            
            double vMid = 0.5 * (poly.Min(p => p.V) + poly.Max(p => p.V));
            
            // The bounding-box centre is mapped back to model coordinates only to look up the
            // room. Its Z is the first curve's start Z, since the frame origin is that point.
            XYZ anyPointXY = origin + xdir.Multiply(uMid) + ydir.Multiply(vMid);

            // 4) Помещение и уровень
            Room room = FindRoomByXY(doc, anyPointXY);
            Level lvl = null;
            if (room != null) lvl = doc.GetElement(room.LevelId) as Level;
            // Level fallback order: the room's level, then the active view's generated level, then
            // the first Level the collector returns.
            if (lvl == null) lvl = active.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
            if (lvl == null) { TaskDialog.Show("АУПТ", "Не найден уровень для размещения."); return Result.Cancelled; }

            // 5) Спринклер и группа/шаг
            var symbol = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Sprinklers)
                .WhereElementIsElementType()
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().FirstOrDefault();
            // The first sprinkler FamilySymbol the collector returns is used; there is no type
            // choice.
            if (symbol == null) { TaskDialog.Show("АУПТ", "Нет семейств спринклеров."); return Result.Cancelled; }

            double Smax_m = ChooseGroupSmax();
            // ChooseGroupSmax returns -1 when the dialog is cancelled, which ends the command
            // here.
            if (Smax_m <= 0) return Result.Cancelled;

            double Smax_ft = M(Smax_m);
            double Smin_ft = M(S_MIN_M);
            double Edge_ft = M(EDGE_M);

            // ---- квадратная экстремальная раскладка ----
            double uMin = poly.Min(p => p.U), uMax = poly.Max(p => p.U);
            // Rows are spread over the whole V extent of the bounding box, not per chord, so every
            // row shares the same V values across the room.
            double vMin = poly.Min(p => p.V), vMax = poly.Max(p => p.V);

            // 1) Выбираем ОБЩИЙ Y для всех строк (от низа контура с учётом края)
            var rowsY = PackFixedEdge(vMin, vMax, Smin_ft, Smax_ft, Edge_ft, 'H')
                        .Select(t => t.pos).ToList();

            // 2) В каждой выбранной строке — X по периметру горизонтальных сегментов
            var pts_h = new List<(double U, double V, bool isEdge, char edgeType)>();
            // For each row, every inside chord is packed separately, so a row crossing an L-shaped
            // notch gets its own edge offsets on each piece. The PointInPolygon filter drops
            // positions that land on or outside the boundary.
            foreach (double y in rowsY)
            {
                foreach (var s in HorizontalSegments(poly, y))
                {
                    var posListX = PackFixedEdge(s.L, s.R, Smin_ft, Smax_ft, Edge_ft, 'H');
                    foreach (var it in posListX)
                        if (PointInPolygon((it.pos, y), poly))
                            pts_h.Add((it.pos, y, it.isEdge, it.edgeType));
                }
            }

            // 3) Выбираем ОБЩИЙ X для всех колонок
            var colsX = PackFixedEdge(uMin, uMax, Smin_ft, Smax_ft, Edge_ft, 'V')
                        .Select(t => t.pos).ToList();

            // 4) В каждой выбранной колонке — Y по периметру вертикальных сегментов
            var pts_v = new List<(double U, double V, bool isEdge, char edgeType)>();
            // Columns are the mirror of the rows: shared U positions from the bounding box, with V
            // positions packed along each inside chord of that column.
            foreach (double x in colsX)
            {
                foreach (var s in VerticalSegments(poly, x))
                {
                    var posListY = PackFixedEdge(s.B, s.T, Smin_ft, Smax_ft, Edge_ft, 'V');
                    foreach (var it in posListY)
                        if (PointInPolygon((x, it.pos), poly))
                            pts_v.Add((x, it.pos, it.isEdge, it.edgeType));
                }
            }

            // 5) Склейка: все достигечные точки; конфликты — пересекающиеся по периметру
            //    решаем в пользу той, что ближе к отступу EDGE от соответствующей стены.
            var allPts = pts_h
                .Concat(pts_v)
                .ToList();

            // Row points come first in allPts, so when two points conflict with equal priority, a
            // row point already kept beats a column point.
            var merged = MergeWithEdgePriority(allPts, Smin_ft, poly, Edge_ft);

// --- ЕДИНЫЙ Z ДЛЯ ВСЕХ ТОЧЕК: уровень помещения + 1 м ---
            double z_level = lvl.Elevation + M(ROOM_Z_OFFSET_M);

            // Добавляем только общие координаты U,V
            int placed = 0, failed = 0;
            // Z is the same for every point: level elevation plus ROOM_Z_OFFSET_M converted to
            // feet. The outline's own Z is discarded when building pt.
            using (var trx = new Transaction(doc, "АУПТ — расстановка спринклеров"))
            {
                trx.Start();
                try
                {
                    // An inactive family symbol has to be activated inside the transaction before
                    // instances of it can be created.
                    if (!symbol.IsActive) symbol.Activate();
                    foreach (var p in merged)
                    {
                        XYZ A = origin + xdir.Multiply(p.U) + ydir.Multiply(p.V);
                        XYZ pt = new XYZ(A.X, A.Y, z_level);
                        // A failure on one point is only counted, so the remaining points are
                        // still placed. Any exception outside this inner try rolls the whole
                        // transaction back and is rethrown.
                        try
                        {
                            var sp = RevitCompat.NewFamilyInstanceOnLevel(doc, pt, symbol, lvl, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            if (sp != null) placed++; else failed++;
                        }
                        catch { failed++; }
                    }
                    trx.Commit();
                }
                catch { if (trx.HasStarted()) trx.RollBack(); throw; }
            }

            // The report shows the edge offset, chosen type, level, spacing range and
            // placed/skipped counts.
            TaskDialog.Show("АУПТ",
                $"Схема: квадратная (строки+колонки), край = {EDGE_M:0.0} м\n" +
                $"Тип: {SafeName(symbol.Family)} : {GetTypeName(symbol)}\n" +
                $"Уровень (помещение): " +
                $"{SafeName(lvl)} (+1.0 м)\n" +
                $"Шаг по СП, м: {S_MIN_M:0.0} … {Smax_m:0.0}\n" +
                $"Размещено: {placed}\nПропущено: {failed}");

            return Result.Succeeded;
        }

        // ================== ПОМОЩНИКИ ==================

        private static Room? FindRoomByXY(Document doc, XYZ anyPointXY)
        {
            // Rooms are tested in collector order and the first one containing the probe point
            // wins. Rooms whose level cannot be resolved, and rooms whose IsPointInRoom throws,
            // are skipped.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .ToList();

            foreach (var r in rooms)
            {
                if (!(doc.GetElement(r.LevelId) is Level lev)) continue;
                // The probe is raised 0.10 ft above the outline's Z, so a point drawn exactly at a
                // room's bottom plane is still tested slightly inside it.
                XYZ q = new XYZ(anyPointXY.X, anyPointXY.Y, anyPointXY.Z + 0.10);
                try { if (r.IsPointInRoom(q)) return r; }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Maps the two group links to Smax in metres: the first to 3.5, the second to 3.0, and
        /// Cancel to -1.
        /// </summary>
        private static double ChooseGroupSmax()
        {
            var td = new TaskDialog("АУПТ — группа СП 485")
            {
                MainInstruction = "Выберите группу по СП",
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "1–4.1 (Smax = 3.5 м)");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "4.2–7 (Smax = 3.0 м)");
            var res = td.Show();
            if (res == TaskDialogResult.Cancel) return -1.0;
            return res == TaskDialogResult.CommandLink1 ? 3.5 : 3.0;
        }

        // --- контур выделенных линий ---
        private static CurveLoop GetSelectedLoop2D(UIDocument uidoc, Document doc)
        {
            // Only ModelCurve and DetailCurve elements in the selection contribute curves; any
            // other selected element is ignored. With no usable curve the result is null.
            var ids = uidoc.Selection.GetElementIds();
            if (ids == null || ids.Count == 0) return null;

            var curves = new List<Curve>();
            foreach (var id in ids)
            {
                var e = doc.GetElement(id);
                if (e is ModelCurve mc && mc.GeometryCurve != null) curves.Add(mc.GeometryCurve);
                if (e is DetailCurve dc && dc.GeometryCurve != null) curves.Add(dc.GeometryCurve);
            }
            if (curves.Count == 0) return null;

            // ---------- сшивка кривых в замкнутый ориентированный контур ----------
            double tol = 1e-6;
            // Endpoints within 1e-6 ft count as the same point, so the lines must be snapped end
            // to end to stitch.
            Func<XYZ, XYZ, bool> Same = (p, q) => (p - q).GetLength() <= tol;

            var pool = new List<Curve>(curves);
            var chain = new List<Curve>() { pool[0] };
            pool.RemoveAt(0);

            // Each pass first tries to extend the chain at its end, reversing a curve when its far
            // end matches, and then tries to extend it at its start. If neither works, the outline
            // has a gap and null is returned, so unused curves are never silently dropped.
            while (pool.Count > 0)
            {
                var last = chain[chain.Count - 1];
                var lastE0 = last.GetEndPoint(0);
                var lastE1 = last.GetEndPoint(1);

                bool attached = false;
                for (int i = 0; i < pool.Count; i++)
                {
                    var c = pool[i];
                    var e0 = c.GetEndPoint(0);
                    var e1 = c.GetEndPoint(1);

                    if (Same(lastE1, e0)) { chain.Add(c); pool.RemoveAt(i); attached = true; break; }
                    if (Same(lastE1, e1)) { chain.Add(c.CreateReversed()); pool.RemoveAt(i); attached = true; break; }
                }
                if (!attached)
                {
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        var e0 = c.GetEndPoint(0);
                        var e1 = c.GetEndPoint(1);

                        if (Same(lastE0, e1)) { chain.Insert(0, c); pool.RemoveAt(i); attached = true; break; }
                        if (Same(lastE0, e0)) { chain.Insert(0, c.CreateReversed()); pool.RemoveAt(i); attached = true; break; }
                    }
                }
                if (!attached) return null; // разорванный контур
            }

            var first = chain[0];
            var lastC = chain[chain.Count - 1];
            // After all curves are used, the chain must close. If it does not, reversing the first
            // curve is tried, which covers a single leading curve stored in the opposite
            // direction.
            if (!Same(first.GetEndPoint(0), lastC.GetEndPoint(1)))
            {
                var rev = first.CreateReversed();
                if (Same(rev.GetEndPoint(0), lastC.GetEndPoint(1)))
                    chain[0] = rev;
                else
                    return null; // не замыкается
            }

            // Curves are appended in chain order with consistent direction, which CurveLoop needs
            // for contiguous segments.
            var loop = new CurveLoop();
            foreach (var k in chain) loop.Append(k);
            return loop;
        }

        /// <summary>
        /// The U axis is the unit direction of the first curve's chord, and V is the plan
        /// perpendicular Z×U. For a first line drawn along +X, U is +X and V is +Y, with origin at
        /// its start point.
        /// </summary>
        private static void PlaneFromLoop(CurveLoop loop, out XYZ origin, out XYZ xdir, out XYZ ydir)
        {
            var it = loop.GetEnumerator(); it.MoveNext();
            var c0 = it.Current;
            XYZ s = c0.GetEndPoint(0), e = c0.GetEndPoint(1);
            xdir = (e - s).Normalize();
            ydir = XYZ.BasisZ.CrossProduct(xdir).Normalize();
            origin = s;
        }

        private static List<UVpt> LoopToUV(CurveLoop loop, XYZ origin, XYZ xdir, XYZ ydir)
        {
            var pts = new List<XYZ>();
            var it = loop.GetEnumerator();
            while (it.MoveNext())
            {
                var c = it.Current;
                // Tessellation gives polyline points for arcs and splines. If it throws, only the
                // two endpoints are used for that curve.
                try { pts.AddRange(c.Tessellate()); }
                catch { pts.Add(c.GetEndPoint(0)); pts.Add(c.GetEndPoint(1)); }
            }
            var uv = new List<UVpt>();
            var seen = new HashSet<string>();
            foreach (var p in pts)
            {
                var q = p - origin;
                double U = q.DotProduct(xdir), V = q.DotProduct(ydir);
                // Adjacent curves share endpoints, so points are deduplicated on coordinates
                // rounded to 6 decimals. The first occurrence keeps its place in the vertex order.
                string key = Math.Round(U, 6) + "|" + Math.Round(V, 6);
                if (seen.Add(key)) uv.Add(new UVpt(U, V));
            }
            return uv;
        }

        // Пересечения полигона с горизонтальной линией y=const и нормализация
        private static List<SegH> HorizontalSegments(List<UVpt> poly, double y)
        {
            // Every edge whose V range contains y adds a crossing, and a flat edge on the line
            // adds both its ends. Sorted crossings are then paired (0–1, 2–3, …) into inside
            // intervals by the even-odd rule, and intervals shorter than 1e-6 are dropped.
            var xs = new List<double>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % n];
                double x1 = a.U, y1 = a.V, x2 = b.U, y2 = b.V;
                if ((y1 <= y && y <= y2) || (y2 <= y && y <= y1))
                {
                    if (Math.Abs(y2 - y1) < 1e-9) { xs.Add(x1); xs.Add(x2); continue; }
                    double t = (y - y1) / (y2 - y1);
                    if (t >= 0 && t <= 1) xs.Add(x1 + t * (x2 - x1));
                }
            }
            xs.Sort();
            var segs = new List<SegH>();
            for (int k = 0; k < xs.Count - 1; k += 2)
            {
                double L = xs[k], R = xs[k + 1];
                if (R - L > 1e-6) segs.Add(new SegH(L, R));
            }
            return segs;
        }

        // Пересечения полигона с вертикальной линией x=const и нормализация
        private static List<SegV> VerticalSegments(List<UVpt> poly, double x)
        {
            // Same pairing as HorizontalSegments with U and V swapped: crossings of the line U =
            // x, sorted along V and paired into intervals.
            var ys = new List<double>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % n];
                double x1 = a.U, y1 = a.V, x2 = b.U, y2 = b.V;
                if ((x1 <= x && x <= x2) || (x2 <= x && x <= x1))
                {
                    if (Math.Abs(x2 - x1) < 1e-9) { ys.Add(y1); ys.Add(y2); continue; }
                    double t = (x - x1) / (x2 - x1);
                    if (t >= 0 && t <= 1) ys.Add(y1 + t * (y2 - y1));
                }
            }
            ys.Sort();
            var segs = new List<SegV>();
            for (int k = 0; k < ys.Count - 1; k += 2)
            {
                double B = ys[k], T = ys[k + 1];
                if (T - B > 1e-6) segs.Add(new SegV(B, T));
            }
            return segs;
        }

        // Точка внутри полигона (ray-cast)
        private static bool PointInPolygon((double U, double V) pt, List<UVpt> poly)
        {
            // Even-odd ray cast toward +U. Each edge whose endpoints straddle V and whose crossing
            // lies to the right of the point flips the result. The 1e-12 term keeps the division
            // defined.
            double U = pt.U, V = pt.V;
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].U, yi = poly[i].V;
                double xj = poly[j].U, yj = poly[j].V;

                bool cross = ((yi > V) != (yj > V)) &&
                             (U < (xj - xi) * (V - yi) / (yj - yi + 1e-12) + xi);
                if (cross) inside = !inside;
            }
            return inside;
        }

        // ====== Укладка: край фиксирован = EDGE ======
        private static List<PackItem> PackFixedEdge(double L, double R,
            double Smin, double Smax, double d,
            char edgeType)
        {
            // Intervals no longer than twice the offset get a single midpoint, flagged as edge.
            // For a 2.5 m room with a 1.5 m offset, one sprinkler goes in the middle.
            double len = Math.Max(0.0, R - L);
            var res = new List<PackItem>();
            if (len < 1e-9)
            {
                // вырожденный случай – считаем одну линию посередине
                res.Add(new PackItem(0.5 * (L + R), true, edgeType));
                return res;
            }
            if (len <= 2 * d + 1e-9)
            {
                res.Add(new PackItem(0.5 * (L + R), true, edgeType));

                return res;
            }

            // The outer positions are fixed at distance d from each end, so only the span between
            // them is divided into m equal steps.
            double c0 = L + d, c1 = R - d;
            double span = c1 - c0;
            if (span < 1e-9)
            {
                res.Add(new PackItem(0.5 * (L + R), true, edgeType));

                return res;
            }

            // m starts at floor(span/Smax), drops while the step would be under Smin, then grows
            // until the step is at most Smax. For L=0, R=10, d=1.5 and Smax=3.5, span is 7, m is 2
            // and the step is 3.5. With Smax=3.0 the first step of 3.5 is too long, so m becomes 3
            // and the step is about 2.33.
            int m = Math.Max(1, (int)Math.Floor(span / Smax));
            while (m > 1 && (span / m) < Smin - 1e-9) m--;
            double ds = span / m;

            while (ds > Smax + 1e-9)
            {
                m++;
                ds = span / m;
            }

            // This emits m+1 positions from c0 to c1. Only the first and last carry the edge flag
            // and edgeType; interior ones get '\0'.
            for (int i = 0; i <= m; i++)
            {
                double pos = c0 + i * ds;
                bool edge = (i == 0 || i == m);
                res.Add(new PackItem(pos, edge, edge ? edgeType : '\0'));
            }
            return res;
        }

        // расстояние до стен (для приоритета на выборе дубликата)
        private static double HorizWallDistance(double x, double y, List<UVpt> poly)
        {
            // расстояние по U до концов горизонтальных сегментов
            double best = double.PositiveInfinity;
            // Returns the smaller U distance from x to the two ends of the row chord at y that
            // contains it. It returns infinity when no chord contains x.
            foreach (var s in HorizontalSegments(poly, y))
            {
                if (x < s.L - 1e-9 || x > s.R + 1e-9) continue;
                double dl = x - s.L, dr = s.R - x;
                best = Math.Min(best, Math.Min(dl, dr));
            }
            return best;
        }

        /// <summary>
        /// Mirror of HorizWallDistance: the smaller V distance from y to the ends of the column
        /// chord at x that contains it, or infinity when none does.
        /// </summary>
        private static double VertWallDistance(double x, double y, List<UVpt> poly)
        {
            // расстояние по V до концов вертикальных сегментов
            double best = double.PositiveInfinity;
            foreach (var s in VerticalSegments(poly, x))
            {
                if (y < s.B - 1e-9 || y > s.T + 1e-9) continue;
                double db = y - s.B, dt = s.T - y;
                best = Math.Min(best, Math.Min(db, dt));
            }
            return best;
        }

        /// <summary>
        /// Greedy filter in input order. A new point within minDist of a kept point either replaces
        /// it or is dropped. An edge point beats an interior one. Between two edge points, the one
        /// whose wall distance is closer to d wins, and a tie keeps the earlier one. Between two
        /// interior points, the earlier one stays.
        /// </summary>
        private static List<(double U, double V, bool isEdge, char edgeType)> MergeWithEdgePriority(
    List<(double U, double V, bool isEdge, char edgeType)> pts,
    double minDist, List<UVpt> poly, double d)
        {
            var keep = new List<(double U, double V, bool isEdge, char edgeType)>();
            // The comparison uses squared distances. With Smin = 1.5 m, points 1.0 m apart
            // conflict and points exactly 1.5 m apart do not.
            double r2Limit = (minDist - 1e-9) * (minDist - 1e-9);

            foreach (var p in pts)
            {
                bool ok = true;
                int replaceIndex = -1;
                for (int i = 0; i < keep.Count; i++)
                {
                    var q = keep[i];
                    double du = p.U - q.U, dv = p.V - q.V;
                    double r2 = du * du + dv * dv;
                    if (r2 < r2Limit)
                    {
                        // приоритет EDGE > INTERNAL
                        if (p.isEdge && !q.isEdge) { replaceIndex = i; break; }
                        if (!p.isEdge && q.isEdge) { ok = false; break; }

                        // оба EDGE → приоритет тому, кто ближе к отступу d от своей стены
                        if (p.isEdge && q.isEdge)
                        {
                            double dP = edgeWallDist(p.U, p.V, p.edgeType);
                            double dQ = edgeWallDist(q.U, q.V, q.edgeType);
                            // For example, if p measures 0.1 ft off the offset and q measures 0.6
                            // ft off, p takes q's slot. Equal deviations keep q because p must be
                            // strictly smaller by 1e-9.
                            if (dP + 1e-9 < dQ) replaceIndex = i; else ok = false;
                            break;
                        }

                        // оба INTERNAL → оставляем уже принятую
                        ok = false; break;
                    }
                }

                if (ok)
                {
                    // A replacing point takes its loser's slot directly, so the list length stays
                    // the same.
                    if (replaceIndex >= 0) keep[replaceIndex] = p;
                    else keep.Add(p);
                }
            }

            // отклонение от отступа d: 'H' — по вертикальным сегментам, 'V' — по горизонтальным,
            // '\0' — наименьшее из двух
            double edgeWallDist(double px, double py, char et)
            {
                // 'H' points measure against column chords and 'V' points against row chords. Any
                // other tag uses the smaller deviation of the two.
                return et switch
                {
                    'H' => Math.Abs(VertWallDistance(px, py, poly) - d),
                    'V' => Math.Abs(HorizWallDistance(px, py, poly) - d),
                    _ => Math.Min(Math.Abs(VertWallDistance(px, py, poly) - d), Math.Abs(HorizWallDistance(px, py, poly) - d))
                };
            }

            return keep;
        }

        // безопасные названия
        private static string SafeName(Element e) { try { return e.Name ?? ""; } catch { return ""; } }
        /// <summary>
        /// Prefers the type-name parameter and falls back to the element Name when the parameter is
        /// absent or reading it throws.
        /// </summary>
        private static string GetTypeName(ElementType t)
        {
            try
            {
                var p = t.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                return p != null ? p.AsString() : t.Name;
            }
            catch { return t.Name; }
        }
    }
}
