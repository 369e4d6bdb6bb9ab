using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace VK_Core.Pipes
{
    /// <summary>Выборка труб по сокращению системы (В1, Т3, Т4 …).</summary>
    public static class PipeQuery
    {
        /// <summary>
        /// Трубы документа, у которых сокращение системы (параметр трубы, а если пуст — типа системы)
        /// входит в список. Латинские «двойники» (B, T, K…) считаются равными кириллическим (В, Т, К…).
        /// </summary>
        public static List<Element> CollectBySystemAbbr(Document doc, IEnumerable<string> abbreviations)
        {
            var wanted = new HashSet<string>((abbreviations ?? Enumerable.Empty<string>()).Select(NormalizeAbbr));

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .ToElements()
                .Where(p => wanted.Contains(NormalizeAbbr(GetSystemAbbr(doc, p))))
                .ToList();
        }

        private static string GetSystemAbbr(Document doc, Element pipe)
        {
            var abbr = pipe.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString();
            if (!string.IsNullOrWhiteSpace(abbr)) return abbr;

            // Сокращение не заполнено у трубы — берём у типа системы
            var sysTypeId = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
            if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId) return null;
            return doc.GetElement(sysTypeId)?.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString();
        }

        // Латиница, похожая на кириллицу, → кириллица; верхний регистр, без пробелов по краям
        private static string NormalizeAbbr(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return LookAlike.ToCyrillicUpper(s.Trim());
        }
    }
}
