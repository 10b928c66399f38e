// Stand-in for the host's property model (QUADATO.Harness.Core.Props) as the XML library calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common;

namespace QUADATO.Harness.Core.Props
{
    public enum FLEX_PROPERTY { ERP_Number, CATEGORY, SUPPLIER, MANUFACTURER, PART_NAME, VARIANT, GUID, PART_TYPE, LICENSE, USER_CHOSE_TAGS, MATERIAL_NAME, PATTERN_NAME }

    public enum UNIT_CLASS { None = 0 }

    [Flags]
    public enum PROP_TYPE { None = 0, User_Property = 1, System_Property = 2 }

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
    }

    public partial class PropDef
    {
        public PropDef(UNIT_CLASS unitClass, string name, PROP_TYPE type) { Unit_Class = unitClass; Name = name; Type = type; }
        public PROP_TYPE Type { get; set; } = PROP_TYPE.User_Property;
        public UNIT_CLASS Unit_Class { get; set; }

        /// <summary>The system property this definition names, or an undefined value.</summary>
        public FLEX_PROPERTY GetFlexProperty()
        {
            FLEX_PROPERTY fp;
            return Type.HasFlag(PROP_TYPE.System_Property) && Enum.TryParse(Name, out fp) ? fp : (FLEX_PROPERTY)(-1);
        }

        public static explicit operator PropDef(FLEX_PROPERTY fp) { return PropDefArray.Instance[fp]; }
    }

    /// <summary>The host's table of system property definitions: one per FLEX_PROPERTY.</summary>
    public partial class PropDefArray : Singleton<PropDefArray>
    {
        public PropDef this[FLEX_PROPERTY fp] { get { return new PropDef(UNIT_CLASS.None, fp.ToString(), PROP_TYPE.System_Property); } }
        public PropID GetPropID(FLEX_PROPERTY fp) { return this[fp]; }
        public IEnumerable<PropDef> GetSystemPropDefs() { return Enum.GetValues(typeof(FLEX_PROPERTY)).Cast<FLEX_PROPERTY>().Select(fp => this[fp]); }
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
    }

    public partial class ValueHolder
    {
        public double NumVal_Lower { get; set; }
        public int UNIT { get; set; }
        public ValueFormat ValFormat { get; set; }
    }

    public partial class Property
    {
        public Property(FLEX_PROPERTY fp, string strVal, double numVal) : this(PropDefArray.Instance[fp], new ValueHolder(strVal) { NumVal = numVal }) { }
        public PropertyTag Tag { get; } = new PropertyTag();
        public bool IsEnumType { get { return false; } }
        public void SetUpStrVal() { }
    }
}
