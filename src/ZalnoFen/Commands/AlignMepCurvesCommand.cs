/*
 * Moves a picked pipe-like element, together with everything connected to it, by a pure
 * translation, so that its anchor connector lands on the infinite axis of a second, reference
 * element. Execute asks for two picks. It derives the axis with GetAxisLine and the anchor point
 * with GetMainConnector, then computes the offset. It then walks the connector graph with
 * GetConnectedChain, never stepping through the reference. Inside one transaction the chain is
 * unpinned by Unpin, every element is shifted by the same vector, and RestorePins writes the saved
 * pin states back before commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZalnoFen
{
    /// <summary>
    /// Команда «Выровнять трубу»: выбираем опорную трубу и целевую — целевая (вместе с подключёнными элементами)
    /// сдвигается на ось опорной, без поворота.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AlignMepCurvesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            // This is a tolerance of 0.1 mm in Revit's internal feet, about 0.00033 ft; an offset
            // at or below it counts as already aligned and leaves the model untouched.
            var eps = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Millimeters);

            try
            {
                // 1) выбрать опорную трубу
                var refBase = uiDoc.Selection.PickObject(ObjectType.Element, "Выберите ОПОРНУЮ трубу");
                var baseEl = doc.GetElement(refBase);

                // 2) выбрать целевую трубу
                var refTarget = uiDoc.Selection.PickObject(ObjectType.Element, "Выберите трубу для выравнивания");
                var targetEl = doc.GetElement(refTarget);

                // ось опорной
                var baseLine = GetAxisLine(baseEl);
                if (baseLine == null)
                {
                    TaskDialog.Show("Выровнять трубу", "Не удалось получить ось опорной трубы.");
                    return Result.Cancelled;
                }

                var targetConn = GetMainConnector(targetEl);
                if (targetConn == null)
                {
                    TaskDialog.Show("Выровнять трубу", "Не удалось получить коннекторы целевой трубы.");
                    return Result.Cancelled;
                }

                var targetOrigin = targetConn.Origin;
                // The reference axis is made unbound so the foot of the perpendicular may fall
                // beyond its ends. Example: an axis from (0,0,0) to (10,0,0) and a target
                // connector at (3,2,1) project to (3,0,0), so delta is (0,-2,-1). Only the offset
                // across the axis is applied, and there is no rotation.
                var projPoint = Line.CreateUnbound(baseLine.GetEndPoint(0), baseLine.GetEndPoint(1) - baseLine.GetEndPoint(0)).Project(targetOrigin).XYZPoint;
                var delta = projPoint - targetOrigin;

                if (delta.GetLength() <= eps)
                    return Result.Succeeded;

                // Все элементы, подключённые к целевой цепочке
                var connected = GetConnectedChain(targetEl, baseEl.Id);

                using (var t = new Transaction(doc, "Выровнять трубу с подключёнными элементами"))
                {
                    t.Start();

                    // Pins are cleared before any move so that pinned elements can be shifted; the
                    // returned map keeps each element's original state for RestorePins in this
                    // same transaction.
                    var pinState = Unpin(connected);

                    // Every element gets the same delta, so positions within the chain relative to
                    // each other, and therefore its connections, are preserved.
                    foreach (var e in connected)
                    {
                        try
                        {
                            if (e.Location is LocationCurve lc)
                            {
                                // Curve-based elements get a translated copy of their location
                                // curve, and point-based ones are moved through
                                // LocationPoint.Move; elements with neither kind of location stay
                                // where they are.
                                lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(delta));
                            }
                            else if (e.Location is LocationPoint lp)
                            {
                                lp.Move(delta);
                            }
                        }
                        catch
                        {
                            // пропускаем элементы, которые не поддерживают перемещение
                        }
                    }

                    // Pins are restored after all moves have run, including for elements whose
                    // move threw.
                    RestorePins(doc, pinState);
                    t.Commit();
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickObject raises this when the user presses Esc during a pick, and it is
                // reported as a cancel rather than a failure.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit shows this text to the user along with the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the location curve when it is a Line, and for any other curve the straight chord
        /// between its two end points; an element without a curve location gives null, which stops
        /// the command.
        /// </summary>
        private static Line GetAxisLine(Element el)
        {
            if (el.Location is LocationCurve lc)
            {
                var c = lc.Curve;
                return c as Line ?? Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(1));
            }
            return null;
        }

        /// <summary>
        /// For an MEP curve this returns the first connector in the piping or HVAC domain; for a
        /// family instance it returns simply the first connector of its MEP model. Any exception,
        /// or no connector at all, yields null.
        /// </summary>
        private static Connector GetMainConnector(Element el)
        {
            try
            {
                if (el is MEPCurve mep && mep.ConnectorManager != null)
                {
                    foreach (Connector c in mep.ConnectorManager.Connectors)
                    {
                        if (c.Domain == Domain.DomainPiping || c.Domain == Domain.DomainHvac)
                            return c;
                    }
                }
                else if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                {
                    foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                        return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Обходит всю подключённую цепочку элементов, начиная со start; через опорную трубу stopId не проходит.
        /// </summary>
        private static IList<Element> GetConnectedChain(Element start, ElementId stopId)
        {
            // Seeding the stop id into seen means the reference is neither collected nor expanded.
            var seen = new HashSet<ElementId> { stopId };
            var stack = new Stack<Element>();
            var result = new List<Element>();

            stack.Push(start);
            while (stack.Count > 0)
            {
                var el = stack.Pop();
                // An element can be pushed several times before it is popped; this check keeps it
                // in the result only once.
                if (!seen.Add(el.Id)) continue;
                result.Add(el);

                foreach (var conn in GetConnectors(el))
                {
                    // AllRefs lists the connectors this one is joined to, so their owners are the
                    // neighbouring elements.
                    foreach (Connector other in conn.AllRefs)
                    {
                        var owner = other?.Owner;
                        if (owner != null && !seen.Contains(owner.Id))
                            stack.Push(owner);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// MEPCurve and FamilyInstance are separate types, so at most one branch fills the list; an
        /// exception returns whatever was collected up to that point.
        /// </summary>
        private static IEnumerable<Connector> GetConnectors(Element el)
        {
            var list = new List<Connector>();
            try
            {
                if (el is MEPCurve mep && mep.ConnectorManager != null)
                    foreach (Connector c in mep.ConnectorManager.Connectors) list.Add(c);
                if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                    foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) list.Add(c);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// An element whose Pinned property throws is left out of the map, so RestorePins never
        /// touches it.
        /// </summary>
        private static Dictionary<ElementId, bool> Unpin(IEnumerable<Element> elems)
        {
            var d = new Dictionary<ElementId, bool>();
            foreach (var e in elems)
            {
                try
                {
                    var pinned = e.Pinned;
                    d[e.Id] = pinned;
                    if (pinned) e.Pinned = false;
                }
                catch { }
            }
            return d;
        }

        /// <summary>
        /// Each element is looked up again by id and gets its saved value back; ids that no longer
        /// resolve are skipped.
        /// </summary>
        private static void RestorePins(Document doc, Dictionary<ElementId, bool> state)
        {
            foreach (var kv in state)
            {
                try
                {
                    var el = doc.GetElement(kv.Key);
                    if (el != null) el.Pinned = kv.Value;
                }
                catch { }
            }
        }
    }
}
