// Stand-in for Autodesk Revit's API (RevitAPI.dll): parameters and their definitions. See stubs/Revit/README.md.
// A parameter lives in its element's dictionary (by name or by BuiltInParameter); a few are computed from the element.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Значение параметра, как оно хранится в элементе.</summary>
    internal sealed class ParamData
    {
        public string Name;
        public BuiltInParameter Bip = BuiltInParameter.INVALID;
        public StorageType Type;
        public object Value;              // double, int, string, ElementId или null (нет значения)
        public bool ReadOnly;
        public Guid Guid = Guid.Empty;    // общий параметр
        public ForgeTypeId Spec;

        public string Key => KeyOf(Name, Bip);
        public static string KeyOf(string name, BuiltInParameter bip) => bip != BuiltInParameter.INVALID ? "bip:" + bip : "name:" + name;
        public ParamData Copy() => (ParamData)MemberwiseClone();

        public static ParamData Bi(BuiltInParameter bip, StorageType type, object value, bool readOnly = false) =>
            new ParamData { Name = bip.ToString(), Bip = bip, Type = type, Value = value, ReadOnly = readOnly };

        public static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == null) return StorageType.String;
            if (spec == SpecTypeId.String.Text) return StorageType.String;
            if (spec == SpecTypeId.Int.Integer) return StorageType.Integer;
            return StorageType.Double;
        }
    }

    public abstract partial class Definition
    {
        public abstract string Name { get; }
        public abstract ForgeTypeId GetDataType();
    }

    public partial class Parameter
    {
        private readonly Element _elem;
        private readonly string _key;          // хранимый параметр: ключ в словаре элемента
        private readonly ParamData _meta;      // описание (и значение вычисляемого)
        private readonly Func<object> _get;    // вычисляемый параметр
        private readonly Func<object, bool> _set;

        internal Parameter(Element elem, ParamData stored)
        {
            _elem = elem; _key = stored.Key; _meta = stored;
        }

        internal Parameter(Element elem, ParamData meta, Func<object> get, Func<object, bool> set)
        {
            _elem = elem; _meta = meta; _get = get; _set = set;
        }

        /// <summary>
        /// Stored parameters look up the element's dictionary on every read, so they follow entries
        /// replaced there; a missing key falls back to the entry captured at construction.
        /// </summary>
        private ParamData Data => _key != null && _elem.ParamsDict.TryGetValue(_key, out var d) ? d : _meta;
        private object Raw => _get != null ? _get() : Data.Value;

        public StorageType StorageType => _meta.Type;
        public bool IsReadOnly => _get != null ? _set == null : Data.ReadOnly;
        public bool HasValue => Raw != null;

        public double AsDouble() => Raw is double d ? d : Raw is int i ? i : 0.0;
        public int AsInteger() => Raw is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Raw as string : null;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;

        public bool Set(double value) => SetRaw(StorageType.Double, value);
        public bool Set(int value) => SetRaw(StorageType.Integer, value);
        public bool Set(string value) => SetRaw(StorageType.String, value);

        private bool SetRaw(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            // A storage type mismatch returns false instead of throwing, e.g. Set(1.0) on an
            // Integer parameter.
            if (type != StorageType) return false;
            _elem.Document.EnsureModifiable();
            if (_get != null) return _set(value);
            Data.Value = value;
            return true;
        }
    }
}
