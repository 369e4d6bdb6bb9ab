// Stand-in for Autodesk Revit's API (RevitAPI.dll): categories of a document and category sets. See stubs/Revit/README.md.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        // имя, тип, допускает ли привязку параметров
        internal static readonly Dictionary<BuiltInCategory, (string Name, CategoryType Type, bool Bindable)> Known =
            new Dictionary<BuiltInCategory, (string, CategoryType, bool)>
            {
                { BuiltInCategory.OST_Lines, ("Линии", CategoryType.Model, false) },
                { BuiltInCategory.OST_GenericModel, ("Обобщенные модели", CategoryType.Model, true) },
                { BuiltInCategory.OST_Rooms, ("Помещения", CategoryType.Model, true) },
                { BuiltInCategory.OST_Levels, ("Уровни", CategoryType.Annotation, true) },
                { BuiltInCategory.OST_Views, ("Виды", CategoryType.Model, true) },
                { BuiltInCategory.OST_TitleBlocks, ("Основные надписи", CategoryType.Annotation, true) },
                { BuiltInCategory.OST_TextNotes, ("Текстовые примечания", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_Viewports, ("Видовые экраны", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_ScheduleGraphics, ("Графика спецификаций", CategoryType.Model, true) },
                { BuiltInCategory.OST_Schedules, ("Спецификации", CategoryType.Internal, false) },
                { BuiltInCategory.OST_MechanicalEquipment, ("Оборудование", CategoryType.Model, true) },
                { BuiltInCategory.OST_PlumbingFixtures, ("Сантехнические приборы", CategoryType.Model, true) },
                { BuiltInCategory.OST_Sheets, ("Листы", CategoryType.Model, true) },
                { BuiltInCategory.OST_ProjectInformation, ("Сведения о проекте", CategoryType.Model, true) },
                { BuiltInCategory.OST_GenericModelTags, ("Марки обобщенных моделей", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_MechanicalEquipmentTags, ("Марки оборудования", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_PlumbingFixtureTags, ("Марки сантехнических приборов", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_PipingSystem, ("Системы трубопроводов", CategoryType.Model, true) },
                { BuiltInCategory.OST_PipeCurves, ("Трубы", CategoryType.Model, true) },
                { BuiltInCategory.OST_PipeTags, ("Марки труб", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_PipeFitting, ("Соединительные детали трубопроводов", CategoryType.Model, true) },
                { BuiltInCategory.OST_PipeAccessory, ("Арматура трубопроводов", CategoryType.Model, true) },
                { BuiltInCategory.OST_PipeFittingTags, ("Марки соединительных деталей трубопроводов", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_PipeAccessoryTags, ("Марки арматуры трубопроводов", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_Sprinklers, ("Спринклеры", CategoryType.Model, true) },
                { BuiltInCategory.OST_SprinklerTags, ("Марки спринклеров", CategoryType.Annotation, false) },
                { BuiltInCategory.OST_PipeInsulations, ("Материалы изоляции труб", CategoryType.Model, true) },
                { BuiltInCategory.OST_PipeSegments, ("Сегменты трубы", CategoryType.Internal, false) },
                { BuiltInCategory.OST_Materials, ("Материалы", CategoryType.Internal, true) },
            };

        internal Category(BuiltInCategory bic)
        {
            BuiltInCategory = bic;
            // A category missing from Known gets the enum name without its OST_ prefix, type Model
            // and bindable, rather than Revit's own category data.
            var k = Known.TryGetValue(bic, out var v) ? v : (bic.ToString().Replace("OST_", ""), CategoryType.Model, true);
            Name = k.Item1; CategoryType = k.Item2; AllowsBoundParameters = k.Item3;
        }

        public ElementId Id => new ElementId(BuiltInCategory);
        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public bool AllowsBoundParameters { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        public override bool Equals(object obj) => obj is Category c && c.BuiltInCategory == BuiltInCategory;
        public override int GetHashCode() => (int)BuiltInCategory;
    }

    /// <summary>Все категории документа.</summary>
    public partial class Categories : IEnumerable
    {
        private readonly Dictionary<BuiltInCategory, Category> _map;

        internal Categories()
        {
            // The document holds only the categories listed in Known, each with a fixed Russian
            // name, whereas a Revit document holds far more categories, named in the user
            // interface language.
            _map = Category.Known.Keys.ToDictionary(b => b, b => new Category(b));
        }

        /// <summary>
        /// Any built-in category that is not in Known gives null here, even one that a Revit
        /// document would have.
        /// </summary>
        public Category get_Item(BuiltInCategory categoryId) => _map.TryGetValue(categoryId, out var c) ? c : null;
        public IEnumerator GetEnumerator() => _map.Values.GetEnumerator();
    }

    public partial class Settings
    {
        internal Settings() { Categories = new Categories(); }
        public Categories Categories { get; }
    }

    public partial class CategorySet : IEnumerable
    {
        internal readonly List<Category> Items = new List<Category>();
        public CategorySet() { }
        public bool Insert(Category category) { if (category == null || Items.Contains(category)) return false; Items.Add(category); return true; }
        public bool Contains(Category category) => Items.Contains(category);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        internal CategorySet Copy() { var c = new CategorySet(); c.Items.AddRange(Items); return c; }
    }
}
