// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): Selection, ObjectType. See stubs/Revit/README.md.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1 }

    /// <summary>
    /// Текущий выбор документа (атрибут selection файла модели). PickObject читает id элемента
    /// из стандартного ввода; пустая строка или конец ввода — отмена.
    /// </summary>
    public partial class Selection
    {
        private readonly Document _doc;

        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_doc.SelectedIds);

        public void SetElementIds(ICollection<ElementId> elementIds) => _doc.SelectedIds = new List<ElementId>(elementIds);

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            Console.WriteLine("[PickObject] " + statusPrompt);
            var line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return new Reference(_doc.GetElement(new ElementId(long.Parse(line.Trim()))));
        }
    }
}
