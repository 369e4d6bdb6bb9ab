// Stand-in for Autodesk Revit's API (RevitAPI.dll): shared-parameter file (Revit's own text format), definitions,
// parameter bindings. A bound parameter appears on the elements of its categories (and on new ones). See stubs/Revit/README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public bool Visible { get; set; } = true;
    }

    public partial class ExternalDefinition : Definition
    {
        private readonly string _name;
        private readonly ForgeTypeId _spec;
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, bool visible, string description, bool userModifiable, bool hide)
        {
            _name = name; _spec = spec; GUID = guid; Visible = visible;
            Description = description ?? ""; UserModifiable = userModifiable; HideWhenNoValue = hide;
        }
        public override string Name => _name;
        public override ForgeTypeId GetDataType() => _spec;
        public Guid GUID { get; }
        public bool Visible { get; }
        public string Description { get; }
        public bool UserModifiable { get; }
        public bool HideWhenNoValue { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _group;
        internal readonly List<ExternalDefinition> Items = new List<ExternalDefinition>();
        internal Definitions(DefinitionGroup group) { _group = group; }

        public Definition get_Item(string name) => Items.FirstOrDefault(d => d.Name == name);

        [IndexerName("ItemByName")]
        public Definition this[string name] => get_Item(name);


        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrEmpty(options.Name) || get_Item(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already used in the group.");
            var d = new ExternalDefinition(options.Name, options.DataType, Guid.NewGuid(), options.Visible, "", true, false);
            Items.Add(d);
            _group.File.Write();
            return d;
        }

        public IEnumerator<Definition> GetEnumerator() => Items.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal readonly DefinitionFile File;
        internal readonly int Number;
        internal DefinitionGroup(DefinitionFile file, int number, string name) { File = file; Number = number; Name = name; Definitions = new Definitions(this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup get_Item(string name) => Items.FirstOrDefault(g => g.Name == name);

        [IndexerName("ItemByName")]
        public DefinitionGroup this[string name] => get_Item(name);


        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name) || get_Item(name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already used.");
            var g = new DefinitionGroup(_file, Items.Count == 0 ? 1 : Items.Max(i => i.Number) + 1, name);
            Items.Add(g);
            _file.Write();
            return g;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Файл общих параметров в текстовом формате Revit (строки с табуляциями, UTF-16).</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        private static readonly (string Word, ForgeTypeId Spec)[] Types =
        {
            ("TEXT", SpecTypeId.String.Text), ("LENGTH", SpecTypeId.Length), ("VOLUME", SpecTypeId.Volume),
            ("INTEGER", SpecTypeId.Int.Integer),
        };

        internal static ForgeTypeId SpecOf(string word) => Types.FirstOrDefault(t => t.Word == word).Spec ?? SpecTypeId.String.Text;
        internal static string WordOf(ForgeTypeId spec) => Types.FirstOrDefault(t => t.Spec == spec).Word ?? "TEXT";

        internal static DefinitionFile Read(string path)
        {
            var f = new DefinitionFile(path);
            string[] lines;
            using (var r = new StreamReader(path, Encoding.UTF8, true)) lines = r.ReadToEnd().Split('\n');
            foreach (var raw in lines)
            {
                var c = raw.TrimEnd('\r').Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                    f.Groups.Items.Add(new DefinitionGroup(f, int.Parse(c[1]), c[2]));
                else if (c[0] == "PARAM" && c.Length >= 6)
                {
                    var g = f.Groups.Items.First(x => x.Number == int.Parse(c[5]));
                    string At(int i) => c.Length > i ? c[i] : "";
                    g.Definitions.Items.Add(new ExternalDefinition(c[2], SpecOf(c[3]), Guid.Parse(c[1]),
                        At(6) != "0", At(7), At(8) != "0", At(9) == "1"));
                }
            }
            return f;
        }

        internal void Write()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            sb.Append("*GROUP\tID\tNAME\r\n");
            foreach (var g in Groups.Items) sb.Append("GROUP\t" + g.Number + "\t" + g.Name + "\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOSPEC\r\n");
            foreach (var g in Groups.Items)
                foreach (var d in g.Definitions.Items)
                    sb.Append("PARAM\t" + d.GUID.ToString("D") + "\t" + d.Name + "\t" + WordOf(d.GetDataType()) + "\t\t" + g.Number + "\t"
                              + (d.Visible ? 1 : 0) + "\t" + d.Description + "\t" + (d.UserModifiable ? 1 : 0) + "\t" + (d.HideWhenNoValue ? 1 : 0) + "\r\n");
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public abstract partial class Binding { internal Binding() { } }

    public abstract partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }

    /// <summary>Привязки параметров проекта (doc.ParameterBindings).</summary>
    public partial class BindingMap
    {
        internal sealed class Entry
        {
            public string Name;
            public ForgeTypeId Spec;
            public Guid Guid;
            public bool Instance;
            public CategorySet Categories;
            public ForgeTypeId Group;
            public Entry Copy() { var e = (Entry)MemberwiseClone(); e.Categories = Categories.Copy(); return e; }
        }

        private readonly Document _doc;
        internal List<Entry> Entries = new List<Entry>();
        internal BindingMap(Document doc) { _doc = doc; }

        public bool Contains(Definition key) => Find(key) != null;

        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (Contains(key)) return false;
            Put(key, item, parameterGroup);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            Put(key, item, parameterGroup);
            return true;
        }

        private Entry Find(Definition key) => Entries.FirstOrDefault(e => e.Name == key?.Name);

        private void Put(Definition key, Binding item, ForgeTypeId group)
        {
            if (key == null || !(item is ElementBinding eb))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition or the binding is not valid.");
            _doc.EnsureModifiable();
            var old = Find(key);
            if (old != null) Entries.Remove(old);
            Entries.Add(new Entry
            {
                Name = key.Name, Spec = key.GetDataType(), Guid = (key as ExternalDefinition)?.GUID ?? Guid.Empty,
                Instance = item is InstanceBinding, Categories = eb.Categories.Copy(), Group = group,
            });
            foreach (var e in _doc.AllElements()) ApplyTo(e);
        }

        /// <summary>Привязанные параметры — на элемент (если его категория привязана и параметра ещё нет).</summary>
        internal void ApplyTo(Element e)
        {
            var cat = e.Category;
            if (cat == null) return;
            foreach (var b in Entries)
            {
                if (b.Instance == (e is ElementType) || !b.Categories.Contains(cat)) continue;
                if (e.ParamsDict.ContainsKey(ParamData.KeyOf(b.Name, BuiltInParameter.INVALID))) continue;
                e.SetStored(new ParamData { Name = b.Name, Type = ParamData.StorageOf(b.Spec), Spec = b.Spec, Guid = b.Guid });
            }
        }

        internal object SaveState() => Entries.Select(e => e.Copy()).ToList();
        internal void RestoreState(object state) => Entries = (List<Entry>)state;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}
