// Stand-in for the host's property model (QUADATO.Harness.Core.Props): definitions, identities,
// values and the table of system properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Common
{
    public enum UNIT_CLASS { None = 0, NONE = None, LENGTH, UC_TEMPERATURE }
}

namespace QUADATO.Harness.Core.Props
{
    /// <summary>System properties; a PropDef of the same name stands for each.</summary>
    public enum FLEX_PROPERTY
    {
        NONE = -1, PartName, Category_Type, CategoryName, PartVersion, PartGuid, Tag, Supplier, Manufacturer, MADE_OF, MADE_OF_LISTOF,
        ERP_Number, VERSION, ARTICLE_VERSION, ARTICLE_STATUS, ARTICLE_SUPPLIER, ARTICLE_EDITION, ARTICLE_OBSOLETE_ALTERNATIVE,
        ARTICLE_ORDERING_UNIT, ARTICLE_ORDERING_UNIT_QUANTITY, MANUFACTURER, MANUFACTURER_CAGECODE, MANUFACTURER_ORDER_NUMBER,
        MATERIAL_NAME, PATTERN_NAME, CATEGORY, SUPPLIER, PART_NAME, VARIANT, GUID, PART_TYPE, LICENSE, USER_CHOSE_TAGS
    }

    /// <summary>Kind and value type of a property: one value type flag plus modifiers.</summary>
    [Flags]
    public enum PROP_TYPE { STRING = 0, None = STRING, DOUBLE = 1, BOOL = 2, DATE = 4, COLOR = 8, ENUM = 16, ENUM_TABLE = 32, PROP_TYPE_MULTI_VALUE = 64, User_Property = 128, System_Property = 256 }

    public enum ValueFormat { Default = 0 }

    /// <summary>The identity of a property: name, type and unit class.</summary>
    [Serializable]
    public partial class PropID : IEquatable<PropID>
    {
        public PropID(string name, PROP_TYPE type, UNIT_CLASS unitClass) { Name = name; Type = type; Class = unitClass; }
        public string Name { get; }
        public PROP_TYPE Type { get; }
        public UNIT_CLASS Class { get; }
        public bool IsValid() { return !string.IsNullOrEmpty(Name); }
        public bool Equals(PropID o) { return !ReferenceEquals(o, null) && Name == o.Name && Type == o.Type && Class == o.Class; }
        public override bool Equals(object obj) { return Equals(obj as PropID); }
        public override int GetHashCode() { return (Name ?? "").GetHashCode() ^ ((int)Type << 8) ^ (int)Class; }
        public static implicit operator PropID(PropDef d) { return d == null ? null : new PropID(d.Name, d.Type, d.Unit_Class); }
        public static explicit operator PropDef(PropID id) { return id == null ? null : new PropDef(id.Class, id.Name, id.Type); }

        public static bool operator ==(PropDef pd, PropID id)
        {
            if (ReferenceEquals(pd, null) || ReferenceEquals(id, null)) return ReferenceEquals(pd, null) && ReferenceEquals(id, null);
            return pd.Name == id.Name && pd.Type == id.Type && pd.Unit_Class == id.Class;
        }

        public static bool operator !=(PropDef pd, PropID id) { return !(pd == id); }
    }

    public partial class PropDef
    {
        public PropDef() { }
        public PropDef(UNIT_CLASS unitClass, string name, PROP_TYPE type) { Unit_Class = unitClass; Name = name; Type = type; }
        public PROP_TYPE Type { get; set; } = PROP_TYPE.User_Property;
        public UNIT_CLASS Unit_Class { get; set; }
        public string Text { get { return Name; } }
        public bool IsUserDefined { get { return Type.HasFlag(PROP_TYPE.User_Property); } }

        public Type DataType
        {
            get
            {
                if (Type.HasFlag(PROP_TYPE.DOUBLE)) return typeof(double);
                if (Type.HasFlag(PROP_TYPE.BOOL)) return typeof(bool);
                if (Type.HasFlag(PROP_TYPE.DATE)) return typeof(DateTime);
                if (Type.HasFlag(PROP_TYPE.COLOR)) return typeof(FlexColor);
                return typeof(string);
            }
        }

        /// <summary>The system property this definition names, or NONE.</summary>
        public FLEX_PROPERTY GetFlexProperty() { return PropDefArray.Instance.GetFlexProperty(this); }

        public override string ToString() { return Name; }

        public static explicit operator PropDef(FLEX_PROPERTY fp) { return PropDefArray.Instance[fp]; }
        public static bool operator ==(PropDef pd, FLEX_PROPERTY fp) { return !ReferenceEquals(pd, null) && pd.Name == fp.ToString(); }
        public static bool operator !=(PropDef pd, FLEX_PROPERTY fp) { return !(pd == fp); }
    }

    /// <summary>The host's table of system property definitions: one per FLEX_PROPERTY, named after it.</summary>
    public partial class PropDefArray : Singleton<PropDefArray>
    {
        public PropDef this[FLEX_PROPERTY fp] { get { return new PropDef(UNIT_CLASS.None, fp.ToString(), PROP_TYPE.System_Property); } }
        public PropID GetPropID(FLEX_PROPERTY fp) { return this[fp]; }

        public FLEX_PROPERTY GetFlexProperty(PropDef pd)
        {
            FLEX_PROPERTY fp;
            return pd != null && pd.Type.HasFlag(PROP_TYPE.System_Property) && Enum.TryParse(pd.Name, out fp) && Enum.IsDefined(typeof(FLEX_PROPERTY), fp) ? fp : FLEX_PROPERTY.NONE;
        }

        public IEnumerable<PropDef> GetSystemPropDefs() { return Enum.GetValues(typeof(FLEX_PROPERTY)).Cast<FLEX_PROPERTY>().Where(f => f >= 0).Select(f => this[f]); }

        /// <summary>Old system property names mapped to their current ones (none in the stand-in).</summary>
        public Dictionary<string, string> GetNamesGuids() { return new Dictionary<string, string>(); }
    }

    /// <summary>Free-form marks on a property.</summary>
    [Serializable]
    public partial class PropertyTag : Dictionary<string, object>
    {
        public PropertyTag() { }
        protected PropertyTag(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        public T? GetValue<T>(string key) where T : struct { object v; return TryGetValue(key, out v) && v is T ? (T)v : (T?)null; }
        public void SetValue(string key, object value) { this[key] = value; }
    }

    public partial class ValueHolder
    {
        public ValueHolder(double num, double numLower, string str, int unit, int fmt) : this(num) { NumVal_Lower = numLower; StrVal = str; UNIT = unit; ValFormat = (ValueFormat)fmt; }
        public ValueHolder(bool value) : this(value ? 1.0 : 0.0) { }
        public ValueHolder(DateTime value) : this((double)value.ToFileTime()) { }
        public double NumVal_Lower { get; set; }
        public int UNIT { get; set; }
        public ValueFormat ValFormat { get; set; }
        public bool Boolean { get { return NumVal != 0; } }
        public DateTime DateTime { get { return DateTime.FromFileTime((long)NumVal); } }
    }

    public partial class Property
    {
        public Property(FLEX_PROPERTY fp, string strVal, double numVal) : this(PropDefArray.Instance[fp], new ValueHolder(strVal) { NumVal = numVal }) { }
        public PropertyTag Tag { get; } = new PropertyTag();
        public bool IsEnumType { get { return PropDef.Type.HasFlag(PROP_TYPE.ENUM) || PropDef.Type.HasFlag(PROP_TYPE.ENUM_TABLE); } }

        /// <summary>Gives an enum value its text: the number as invariant text when none is set.</summary>
        public void SetUpStrVal()
        {
            if (string.IsNullOrEmpty(ValueHolder.StrVal))
                ValueHolder.StrVal = ValueHolder.NumVal.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Tolerance for comparing this property's numbers.</summary>
        public double GetEpsilon() { return 1e-6; }
    }
}

namespace QUADATO.Harness.MathLib.Styling
{
    [Serializable]
    public partial struct FlexColor
    {
        public int Argb { get; set; }
    }
}
