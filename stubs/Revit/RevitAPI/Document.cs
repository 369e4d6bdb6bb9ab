// Stand-in for Autodesk Revit's API (RevitAPI.dll): Document – the elements of a model in memory,
// read from and saved to the XML model file (see stubs/Revit/README.md).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal Dictionary<long, Element> ElementsById = new Dictionary<long, Element>();
        // соединения коннекторов: (id элемента, номер коннектора) ↔ (id, номер); хранятся в обе стороны
        internal HashSet<(long, int, long, int)> Connections = new HashSet<(long, int, long, int)>();
        internal long NextId = 1;
        internal Transaction CurrentTransaction;
        internal int OpenGroups;
        internal bool Loading;

        internal Document(Autodesk.Revit.ApplicationServices.Application app)
        {
            Application = app;
            Settings = new Settings();
            Create = new Autodesk.Revit.Creation.Document(this);
            ParameterBindings = new BindingMap(this);
            SelectedIds = new List<ElementId>();
            ActiveViewId = ElementId.InvalidElementId;
            Title = "";
            PathName = "";
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsModifiable => CurrentTransaction != null;
        public View ActiveView => GetElement(ActiveViewId) as View;

        /// <summary>Только в заглушке: активный вид (для UIDocument.ActiveView), из файла модели.</summary>
        public ElementId ActiveViewId { get; set; }

        /// <summary>Только в заглушке: текущий выбор (для UIDocument.Selection), из файла модели.</summary>
        public IList<ElementId> SelectedIds { get; set; }

        public Element GetElement(ElementId id) =>
            id != null && ElementsById.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            var gone = new HashSet<long>();
            foreach (var id in elementIds)
            {
                if (id == null || !ElementsById.ContainsKey(id.Value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                gone.Add(id.Value);
            }

            // вместе с элементом уходят зависящие от него (экземпляры типа, размещённое на основе, марки, элементы вида…)
            bool more = true;
            // Only the links that DependsOn yields decide what is deleted along with an element,
            // repeated until a pass adds nothing; Revit follows its own, wider element
            // relationships.
            while (more)
            {
                more = false;
                foreach (var e in ElementsById.Values)
                    if (!gone.Contains(e.IdField.Value) && e.DependsOn().Any(d => d != null && gone.Contains(d.Value)))
                    {
                        gone.Add(e.IdField.Value);
                        more = true;
                    }
            }

            foreach (var id in gone) ElementsById.Remove(id);
            Connections.RemoveWhere(c => gone.Contains(c.Item1) || gone.Contains(c.Item3));
            SelectedIds = SelectedIds.Where(s => !gone.Contains(s.Value)).ToList();
            return gone.OrderBy(v => v).Select(v => new ElementId(v)).ToList();
        }

        /// <summary>
        /// An empty body: nothing is recalculated here, whereas Revit's Regenerate updates the
        /// model's geometry and dependent data.
        /// </summary>
        public void Regenerate() { }

        public void SaveAs(string filepath)
        {
            PathName = Path.GetFullPath(filepath);
            Title = Path.GetFileNameWithoutExtension(filepath);
            // Writes this stub's XML model file, not a Revit project file.
            ModelFile.Save(this, PathName);
        }

        // ---------- для заглушки ----------

        internal void EnsureModifiable()
        {
            if (!Loading && CurrentTransaction == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>Новый элемент: номер, привязанные параметры, в документ.</summary>
        internal T AddNew<T>(T e) where T : Element
        {
            EnsureModifiable();
            e.Doc = this;
            if (e.IdField == ElementId.InvalidElementId) e.IdField = new ElementId(NextId++);
            else NextId = System.Math.Max(NextId, e.IdField.Value + 1);
            ElementsById[e.IdField.Value] = e;
            ParameterBindings.ApplyTo(e);
            return e;
        }

        internal IEnumerable<Element> AllElements() => ElementsById.Values.OrderBy(e => e.IdField.Value);

        internal void Connect(long a, int ai, long b, int bi)
        {
            Connections.Add((a, ai, b, bi));
            Connections.Add((b, bi, a, ai));
        }

        // ---------- снимок для отката ----------

        internal sealed class Snapshot
        {
            public Dictionary<long, Element> Elements;
            public Dictionary<long, Element> States;
            public HashSet<(long, int, long, int)> Connections;
            public object Bindings;
        }

        internal Snapshot TakeSnapshot() => new Snapshot
        {
            Elements = new Dictionary<long, Element>(ElementsById),
            States = ElementsById.ToDictionary(kv => kv.Key, kv => kv.Value.CloneState()),
            Connections = new HashSet<(long, int, long, int)>(Connections),
            Bindings = ParameterBindings.SaveState(),
        };

        internal void Restore(Snapshot s)
        {
            ElementsById = new Dictionary<long, Element>(s.Elements);
            foreach (var kv in ElementsById) kv.Value.RestoreState(s.States[kv.Key]);
            Connections = new HashSet<(long, int, long, int)>(s.Connections);
            ParameterBindings.RestoreState(s.Bindings);
        }
    }
}
