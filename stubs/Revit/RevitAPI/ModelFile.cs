// Stand-in for Autodesk Revit's API (RevitAPI.dll): reading and writing the XML model file (format in stubs/Revit/README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        /// <summary>
        /// Keys are the simple type names of the concrete Element subclasses here; an Element's
        /// class attribute must match one exactly, and it defaults to Element.
        /// </summary>
        private static readonly Dictionary<string, Type> Classes =
            typeof(Element).Assembly.GetTypes()
                .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract)
                .ToDictionary(t => t.Name, t => t);

        public static Document Load(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file does not exist: " + path);
            var root = XDocument.Load(path).Root;
            var doc = new Document(app) { Loading = true };
            doc.PathName = Path.GetFullPath(path);
            doc.Title = (string)root.Attribute("title") ?? Path.GetFileNameWithoutExtension(path);

            foreach (var x in root.Elements("Element"))
            {
                var cls = (string)x.Attribute("class") ?? "Element";
                if (!Classes.TryGetValue(cls, out var t))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Model file: unknown class \"" + cls + "\".");
                var e = (Element)Activator.CreateInstance(t, true);
                e.Doc = doc;
                e.IdField = Id(x, "id");
                // Ids must be present, not -1, and unique in the file; NextId ends one past the
                // largest, so ids given to elements created later do not collide.
                if (e.IdField == ElementId.InvalidElementId || doc.ElementsById.ContainsKey(e.IdField.Value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Model file: missing or repeated id " + (string)x.Attribute("id") + ".");
                e.ReadXml(x);
                doc.ElementsById[e.IdField.Value] = e;
                doc.NextId = Math.Max(doc.NextId, e.IdField.Value + 1);
            }

            // категория не задана: у типа семейства — категория семейства, у экземпляра — его типа
            foreach (var s in doc.ElementsById.Values.OfType<FamilySymbol>().Where(s => s.Bic == BuiltInCategory.INVALID))
                if (doc.GetElement(s.FamilyIdField) is Family f) s.Bic = f.Bic;
            // Runs after family types have taken their family's category, so an instance whose
            // type is such a family type inherits that category too.
            foreach (var e in doc.ElementsById.Values.Where(e => e.Bic == BuiltInCategory.INVALID))
                if (doc.GetElement(e.TypeIdField) is Element t) e.Bic = t.Bic;

            foreach (var c in root.Elements("Connection"))
            {
                var a = ConnEnd((string)c.Attribute("a"));
                var b = ConnEnd((string)c.Attribute("b"));
                doc.Connect(a.Item1, a.Item2, b.Item1, b.Item2);
            }

            foreach (var b in root.Elements("Binding"))
            {
                var cats = new CategorySet();
                foreach (var name in ((string)b.Attribute("categories") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    cats.Insert(doc.Settings.Categories.get_Item((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), name.Trim())));
                doc.ParameterBindings.Entries.Add(new BindingMap.Entry
                {
                    Name = (string)b.Attribute("name"),
                    Spec = DefinitionFile.SpecOf((string)b.Attribute("type") ?? "TEXT"),
                    Guid = b.Attribute("guid") != null ? Guid.Parse((string)b.Attribute("guid")) : Guid.Empty,
                    Instance = ((string)b.Attribute("kind") ?? "Instance") == "Instance",
                    Categories = cats,
                    Group = new ForgeTypeId((string)b.Attribute("group") ?? GroupTypeId.Data.TypeId),
                });
            }
            // Runs only once the categories are settled, since ApplyTo skips elements that have no
            // category.
            foreach (var e in doc.ElementsById.Values) doc.ParameterBindings.ApplyTo(e);

            doc.ActiveViewId = Id(root, "activeView");
            // Here the selection is read from the model file; in Revit it belongs to the running
            // session, not to the saved document.
            doc.SelectedIds = ((string)root.Attribute("selection") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => new ElementId(long.Parse(s.Trim(), CultureInfo.InvariantCulture))).ToList();
            doc.Loading = false;
            return doc;
        }

        public static void Save(Document doc, string path)
        {
            var root = new XElement("Model", new XAttribute("title", doc.Title ?? ""));
            SetId(root, "activeView", doc.ActiveViewId);
            if (doc.SelectedIds.Count > 0) root.SetAttributeValue("selection", string.Join(",", doc.SelectedIds.Select(i => i.Value)));

            foreach (var e in doc.AllElements())
            {
                var x = new XElement("Element", new XAttribute("id", e.IdField.Value), new XAttribute("class", e.GetType().Name));
                e.WriteXml(x);
                root.Add(x);
            }

            // Only pairs whose first end sorts below the second are written, so a link held in
            // both directions appears once, e.g. 5:1 with 7:0 but not 7:0 with 5:1.
            foreach (var c in doc.Connections.Where(c => (c.Item1, c.Item2).CompareTo((c.Item3, c.Item4)) < 0).OrderBy(c => c))
                root.Add(new XElement("Connection", new XAttribute("a", c.Item1 + ":" + c.Item2), new XAttribute("b", c.Item3 + ":" + c.Item4)));

            foreach (var b in doc.ParameterBindings.Entries)
            {
                var x = new XElement("Binding",
                    new XAttribute("name", b.Name),
                    new XAttribute("kind", b.Instance ? "Instance" : "Type"),
                    new XAttribute("type", DefinitionFile.WordOf(b.Spec)),
                    new XAttribute("categories", string.Join(",", b.Categories.Items.Select(c => c.BuiltInCategory.ToString()))),
                    new XAttribute("group", b.Group?.TypeId ?? ""));
                if (b.Guid != Guid.Empty) x.SetAttributeValue("guid", b.Guid.ToString("D"));
                root.Add(x);
            }

            new XDocument(root).Save(path);
        }

        // ---------- разбор и запись значений ----------

        public static ElementId Id(XElement x, string attr)
        {
            var s = (string)x.Attribute(attr);
            return string.IsNullOrEmpty(s) ? ElementId.InvalidElementId : new ElementId(long.Parse(s, CultureInfo.InvariantCulture));
        }

        public static void SetId(XElement x, string attr, ElementId id)
        {
            if (id != null && id != ElementId.InvalidElementId) x.SetAttributeValue(attr, id.Value);
        }

        public static double Dbl(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        public static string Str(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        public static XYZ Xyz(string s)
        {
            var a = s.Split(',');
            // A missing third coordinate reads as 0, e.g. "1,2" gives (1,2,0).
            return new XYZ(Dbl(a[0]), Dbl(a[1]), a.Length > 2 ? Dbl(a[2]) : 0.0);
        }

        public static string Str(XYZ p) => Str(p.X) + "," + Str(p.Y) + "," + Str(p.Z);

        public static Curve LineOf(string s)
        {
            var pts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return Line.CreateBound(Xyz(pts[0]), Xyz(pts[1]));
        }

        public static string Str(Curve c) => Str(c.GetEndPoint(0)) + " " + Str(c.GetEndPoint(1));

        private static (long, int) ConnEnd(string s)
        {
            var a = s.Split(':');
            return (long.Parse(a[0], CultureInfo.InvariantCulture), int.Parse(a[1], CultureInfo.InvariantCulture));
        }

        public static ParamData ReadParam(XElement p)
        {
            var d = new ParamData();
            var bip = (string)p.Attribute("bip");
            if (bip != null) { d.Bip = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), bip); d.Name = bip; }
            else d.Name = (string)p.Attribute("name");
            d.Type = (StorageType)Enum.Parse(typeof(StorageType), (string)p.Attribute("type") ?? "String");
            d.ReadOnly = (bool?)p.Attribute("readOnly") ?? false;
            if (p.Attribute("guid") != null) d.Guid = Guid.Parse((string)p.Attribute("guid"));
            var v = (string)p.Attribute("value");
            if (v != null)
                switch (d.Type)
                {
                    case StorageType.Double: d.Value = Dbl(v); break;
                    case StorageType.Integer: d.Value = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case StorageType.ElementId: d.Value = new ElementId(long.Parse(v, CultureInfo.InvariantCulture)); break;
                    default: d.Value = v; break;
                }
            return d;
        }

        public static XElement WriteParam(ParamData d)
        {
            var x = new XElement("Param");
            if (d.Bip != BuiltInParameter.INVALID) x.SetAttributeValue("bip", d.Bip.ToString());
            else x.SetAttributeValue("name", d.Name);
            x.SetAttributeValue("type", d.Type.ToString());
            switch (d.Value)
            {
                case null: break;
                case double v: x.SetAttributeValue("value", Str(v)); break;
                case int i: x.SetAttributeValue("value", i.ToString(CultureInfo.InvariantCulture)); break;
                case ElementId id: x.SetAttributeValue("value", id.Value); break;
                default: x.SetAttributeValue("value", d.Value.ToString()); break;
            }
            if (d.ReadOnly) x.SetAttributeValue("readOnly", "true");
            if (d.Guid != Guid.Empty) x.SetAttributeValue("guid", d.Guid.ToString("D"));
            return x;
        }
    }
}
