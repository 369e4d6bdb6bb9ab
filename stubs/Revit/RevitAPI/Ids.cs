// Stand-in for Autodesk Revit's API (RevitAPI.dll): ElementId, Reference, ElementSet. See stubs/Revit/README.md.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (int)id; }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>Ссылка на элемент (только на элемент целиком).</summary>
    public partial class Reference
    {
        public Reference(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(element));
            ElementId = element.Id;
        }

        public ElementId ElementId { get; }
    }

    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
