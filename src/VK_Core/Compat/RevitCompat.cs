using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace VK_Core.Compat
{
    /// <summary>Размещение одного экземпляра семейства через doc.Create.</summary>
    public static class RevitCompat
    {
        /// <summary>Экземпляр семейства, размещаемого по уровню, в точке point.</summary>
        public static FamilyInstance NewFamilyInstanceOnLevel(Document doc, XYZ point, FamilySymbol symbol,
            Level level, StructuralType structuralType)
        {
            return doc.Create.NewFamilyInstance(point, symbol, level, structuralType);
        }

        /// <summary>Экземпляр семейства на рабочей плоскости (основа — плоскость эскиза) в точке point.</summary>
        public static FamilyInstance NewFamilyInstanceOnWorkPlane(Document doc, XYZ point, FamilySymbol symbol,
            SketchPlane sketchPlane, StructuralType structuralType)
        {
            return doc.Create.NewFamilyInstance(point, symbol, sketchPlane, structuralType);
        }
    }
}
