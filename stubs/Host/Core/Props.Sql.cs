// Stand-in for the host's property model used by the SQL library (QUADATO.Harness.Core.Props, QUADATO.Harness.Common units).
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Common
{
    [Flags]
    public enum UNIT_CLASS { NONE = 0, LENGTH = 1, UC_TEMPERATURE = 2 }
}

namespace QUADATO.Harness.Core.Props
{
    using QUADATO.Harness.Common;

    /// <summary>System properties; a PropDef of the same name stands for each.</summary>
    public enum FLEX_PROPERTY
    {
        NONE = -1, PartName, Category_Type, CategoryName, PartVersion, PartGuid, Tag, Supplier, Manufacturer, MADE_OF, MADE_OF_LISTOF,
        ERP_Number, VERSION, ARTICLE_VERSION, ARTICLE_STATUS, ARTICLE_SUPPLIER, ARTICLE_EDITION, ARTICLE_OBSOLETE_ALTERNATIVE,
        ARTICLE_ORDERING_UNIT, ARTICLE_ORDERING_UNIT_QUANTITY, MANUFACTURER, MANUFACTURER_CAGECODE, MANUFACTURER_ORDER_NUMBER,
        MATERIAL_NAME, PATTERN_NAME
    }

    /// <summary>Kind and value type of a property: one value type flag plus modifiers.</summary>
    [Flags]
    public enum PROP_TYPE { STRING = 0, DOUBLE = 1, BOOL = 2, DATE = 4, COLOR = 8, ENUM = 16, ENUM_TABLE = 32, PROP_TYPE_MULTI_VALUE = 64, User_Property = 128 }

    public partial class PropDef
    {
        public PropDef() { }
        public PropDef(UNIT_CLASS unitClass, string name, PROP_TYPE type) { Unit_Class = unitClass; Name = name; Type = type; }

        public UNIT_CLASS Unit_Class { get; set; }
        public PROP_TYPE Type { get; set; }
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

        public override string ToString() { return Name; }

        public static bool operator ==(PropDef pd, FLEX_PROPERTY fp) { return !ReferenceEquals(pd, null) && pd.Name == fp.ToString(); }
        public static bool operator !=(PropDef pd, FLEX_PROPERTY fp) { return !(pd == fp); }
    }

    /// <summary>The system property definitions, one per FLEX_PROPERTY, named after it.</summary>
    public partial class PropDefArray
    {
        private static readonly PropDefArray _instance = new PropDefArray();
        public static PropDefArray Instance { get { return _instance; } }

        public PropDef this[FLEX_PROPERTY fp] { get { return new PropDef(fp.ToString()); } }

        public FLEX_PROPERTY GetFlexProperty(PropDef pd)
        {
            FLEX_PROPERTY fp;
            return pd != null && Enum.TryParse(pd.Name, out fp) && Enum.IsDefined(typeof(FLEX_PROPERTY), fp) ? fp : FLEX_PROPERTY.NONE;
        }

        public IEnumerable<PropDef> GetSystemPropDefs()
        {
            return Enum.GetValues(typeof(FLEX_PROPERTY)).Cast<FLEX_PROPERTY>().Where(f => f >= 0).Select(f => this[f]);
        }
    }

    public partial class ValueHolder
    {
        public ValueHolder(bool value) : this(value ? 1.0 : 0.0) { }
        public ValueHolder(DateTime value) : this((double)value.ToFileTime()) { }
        public bool Boolean { get { return NumVal != 0; } }
        public DateTime DateTime { get { return DateTime.FromFileTime((long)NumVal); } }
    }

    public partial class Property
    {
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
