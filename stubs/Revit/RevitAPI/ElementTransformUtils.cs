// Stand-in for Autodesk Revit's API (RevitAPI.dll): ElementTransformUtils – moving elements. See stubs/Revit/README.md.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            document.EnsureModifiable();
            e.MoveBy(translation);
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }
    }
}
