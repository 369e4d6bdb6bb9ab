using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace VK_Core.Pipes
{
    /// <summary>Итог расстановки изоляции.</summary>
    public class InsulationReport
    {
        public int Created { get; set; }
        public int Deleted { get; set; }
        public int Skipped { get; set; }
    }

    /// <summary>Изоляция труб.</summary>
    public static class InsulationService
    {
        /// <summary>Толщина, заданная в типе изоляции (внутренние единицы); 0 — если тип её не несёт.</summary>
        public static double GetTypeThickness(Element insulationType)
        {
            var p = insulationType?.get_Parameter(BuiltInParameter.RBS_INSULATION_THICKNESS_FOR_PIPE)
                    ?? insulationType?.LookupParameter("Толщина");
            if (p == null || p.StorageType != StorageType.Double) return 0.0;
            var v = p.AsDouble();
            return v > 0 ? v : 0.0;
        }

        /// <summary>
        /// Одной транзакцией: труба с изоляцией пропускается, а при replaceExisting её изоляция удаляется
        /// и создаётся заново; остальные трубы получают изоляцию заданного типа и толщины.
        /// </summary>
        public static InsulationReport Apply(Document doc, IList<Element> pipes, ElementId insulationTypeId, double thickness, bool replaceExisting)
        {
            var rep = new InsulationReport();

            using (var t = new Transaction(doc, "Изоляция труб"))
            {
                t.Start();

                foreach (var pipe in pipes)
                {
                    var existing = InsulationLiningBase.GetInsulationIds(doc, pipe.Id);
                    if (existing != null && existing.Count > 0)
                    {
                        if (!replaceExisting)
                        {
                            rep.Skipped++;
                            continue;
                        }
                        doc.Delete(existing);
                        rep.Deleted += existing.Count;
                    }

                    PipeInsulation.Create(doc, pipe.Id, insulationTypeId, thickness);
                    rep.Created++;
                }

                t.Commit();
            }

            return rep;
        }
    }
}
