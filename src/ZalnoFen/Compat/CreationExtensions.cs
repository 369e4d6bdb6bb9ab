/*
 * Adds NewFamilyInstanceCompat to both creation objects, Autodesk.Revit.Creation.Document and
 * ItemFactoryBase, so call sites can keep a doc.Create-style call. Both overloads take the
 * document from the level, or from the symbol when level is null, and pass everything on to
 * RevitCompat.NewFamilyInstanceOnLevel.
 */
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using VK_Core.Compat;

namespace ZalnoFen.Compat
{
    /// <summary>
    /// Расширения над Document.Create / doc.Create для размещения семейств через Level.
    /// </summary>
    public static class CreationExtensions
    {
        public static FamilyInstance NewFamilyInstanceCompat(this Autodesk.Revit.Creation.Document create,
            XYZ location,
            FamilySymbol symbol,
            Level level,
            StructuralType structuralType)
        {
            var doc = level?.Document ?? symbol.Document;
            return RevitCompat.NewFamilyInstanceOnLevel(doc, location, symbol, level, structuralType);
        }

        public static FamilyInstance NewFamilyInstanceCompat(this ItemFactoryBase create,
            XYZ location,
            FamilySymbol symbol,
            Level level,
            StructuralType structuralType)
        {
            var doc = level?.Document ?? symbol.Document;
            return RevitCompat.NewFamilyInstanceOnLevel(doc, location, symbol, level, structuralType);
        }
    }
}
