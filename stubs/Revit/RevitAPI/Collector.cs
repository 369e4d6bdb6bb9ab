// Stand-in for Autodesk Revit's API (RevitAPI.dll): FilteredElementCollector. See stubs/Revit/README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly ElementId _viewId;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _doc = document; }

        /// <summary>Что видно на виде: его собственные элементы (OwnerViewId), а на модельном виде — ещё и элементы модели.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _doc = document; _viewId = viewId;
        }

        private IEnumerable<Element> Source()
        {
            IEnumerable<Element> all = _doc.AllElements();
            if (_viewId != null)
            {
                var view = (View)_doc.GetElement(_viewId);
                bool model = view.IsModelView;
                // Visibility is only approximated: the view's own elements, plus, on a model view,
                // non-view-specific model-category instances; hidden elements, view range, crop
                // and view filters, which Revit applies, are not considered.
                all = all.Where(e => e.OwnerViewIdField == _viewId
                                     || (model && !e.ViewSpecific && !(e is ElementType) && !(e is View)
                                         && e.Category != null && e.Category.CategoryType == CategoryType.Model));
            }
            return all.Where(e => _filters.All(f => f(e)));
        }

        private FilteredElementCollector Add(Func<Element, bool> f) { _filters.Add(f); return this; }

        /// <summary>Как в Revit: классы, которых нет в собственной модели Revit (Room, подклассы CurveElement), фильтр класса не принимает.</summary>
        public FilteredElementCollector OfClass(Type type)
        {
            if (type == typeof(Architecture.Room) || type.IsSubclassOf(typeof(CurveElement)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Input type(" + type.FullName + ") is of an element type that exists in the API, "
                    + "but not in Revit's native object model. Try using SpatialElement or CurveElement instead, and then postfiltering.");
            return Add(type.IsInstanceOfType);
        }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(e => e.Bic == category);
        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));

        public IList<Element> ToElements() => Source().ToList();
        public ICollection<ElementId> ToElementIds() => Source().Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => Source().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
