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
    public enum UNIT_CLASS { None = 0, NONE = None, LENGTH = 1, UC_TEMPERATURE = 2, UC2_INTER_CONDUTOR = 3, LENGTH_COORDINATE_SMALL = 4, LENGTH_COORDINATE = 5, CURRENCY = 6, COLOR = 7, MassPerLength = 8, Mass = 9, ELECTRIC_POTENTIAL_DIFFERENCE = 10, SmallLength = 11, Voltage = VOLTAGE, PERUNITLENGTH = 12, NUMERIC = 13, UC_PRICE = 14, UC_WIRE_CROSS_SECTION = 15, CrossSection = 16, CURRENT = 17, VOLTAGE = 18, ELECTRICAL_CAPACITANCE = 19, WIRE_CROSS_SECTION = UC_WIRE_CROSS_SECTION, DISTANCE = 20, UC_DIAMETER = 21, UC_AREA = 22, UC_RESISTANCE_PER_LENGTH = 23, UC_DIAMETER_SMALL = 24, UC_RESISTANCE_PER_LENGTH_SMALL = 25, UC_SHRINKING_RATIO = 26, UC_LENGTH_SMALL = 27, UC_FORCE = 28, UC_CROSS_SECTION = 29, UC_COST_METER = 30, UC_COST_UNIT = 31, UC_WEIGHT = 32, UC_DENSITY = 33, ACTIVE_POWER = 34, Micrometer = 35, MECH_WORK = 36, ELECTRICAL_RESISTANCE = 37 }
}

namespace QUADATO.Harness.Core.Props
{
    /// <summary>System properties; a PropDef of the same name stands for each.</summary>
    public enum FLEX_PROPERTY
    {
        NONE = -1, PartName, Category_Type, CategoryName, PartVersion, PartGuid, Tag, Supplier, Manufacturer, MADE_OF, MADE_OF_LISTOF,
        ERP_Number, VERSION, ARTICLE_VERSION, ARTICLE_STATUS, ARTICLE_SUPPLIER, ARTICLE_EDITION, ARTICLE_OBSOLETE_ALTERNATIVE,
        ARTICLE_ORDERING_UNIT, ARTICLE_ORDERING_UNIT_QUANTITY, MANUFACTURER = Manufacturer, MANUFACTURER_CAGECODE = 20, MANUFACTURER_ORDER_NUMBER,
        MATERIAL_NAME, PATTERN_NAME, CATEGORY, SUPPLIER = Supplier, PART_NAME = 26, VARIANT, GUID, PART_TYPE, LICENSE, USER_CHOSE_TAGS,
        T99RM_WEIGHT, T99RM_WEIGHTG, PC_DIAMETER, COLOR, MATERIAL_DESCRIPTION, T99RM_HPD_COLOR, T99RM_PART_NO, T99RM_WALL_THICKNESS, T99RM_SURFACE_COVERAGE, T99RM_MATERIAL_COMPOSITION, SEAL, GENDER, WIRELENGTH, DESIRED_ROLL_LENGTH, T99RM_LOOM_DEVIATION, T99RM_DIAMETER, CUSTOM_MANUFACTURER_NAME, ORDER_NUMBERX, ORDER_NUMBER, PACKAGING_UNIT, PRICE_PER_UNIT, PRICE, T99RM_TEMPERATURE_RANGE, _3DPARTS_MATERIAL, T99RM_HPD_LABEL_COMMENT, T99RM_HPD_LABEL_TYPE, T99RM_LONG_TEXT, NAME, PITCH, T99RM_HPD_CRIMPAP_COMMENT1, T99RM_HPD_CRIMPAP_COMMENT2, T99RM_HPD_CRIMPAP_COMMENT3, T99RM_TOLERANCE, T99RM_RESISTANCE, COLOR_CODE, PART_NUMBER, INNER_COLOR, VOLTAGE, RESISTANCE_PER_UNIT_LENGTH, INIT_PO, INDUKCNOST, KAPACITA, L_DIN, HALOGEN_OFF, ADDITIONAL_PARTS, RETENTION_FORCE, CONNECTION_TYPE, STRIP_LENGTH, MECH_SECUR_ELEMENT, ART_NR, T99RM_CURRENT, T99RM_FUSE_TIME, T99RM_CABLE_TYPE, T99RM_NUMBER_OF_CONDUCTORS, ARTICLE_NUMBER, PLATING, FUNCTION_TYPE, MATERIAL_CODE, SPECIFICATION, T99RM_REVISION, T99RM_CLASS, T99RM_DESCRIPTION, T99RM_CREATED_USER, T99RM_CREATED_DATE, T99RM_CHANGED_USER, T99RM_XCHANGED_DATE, T99RM_ERP_NUMBER, T99RM_LENGTH, T99RM_VOLTAGE, T99RM_LUMINOUS_VALUE, T99RM_CAPACITY, HFE, WIDTH, SHRINK_RATIO, PROTECTION_SPECIFICATION, MIN_BENDING_RADIUS_COEFF, PART_STATUS, PIN_COUNT, STRIP_COLOR, CORE_DIAMETER, PART, PROPERTY_PART_NAME, PROPERTY_MANUFACTURER_TYPE_DESCRIPTION, PROPERTY_ARTICLE_NUMBER, PROPERTY_BUNDLE_LENGTH, RELATED_ART_ID, MANUFACTURER_ARTNO, MDM_MAPPING_STATUS, CONNECTOR_TYPE, CONTENT_MEDIA, UUID, AFFECTED_DOCUMENTS, MANUFACTURER_TYPE_DESCRIPTION, IMAGE_FILE, VOLUME, CURVELESS_LENGTH, CHILDREN, QUANTITY_UNIT, REQUIRED_COMPONENTS, COMPONENT_TEXT, COMPONENT_NUMBER, COMPONENT_IDS, ENG_C_TYPE_NUMMERIC, DATA_OF_CREATION, WHOLE_SALE_PRICE_TYPE_UNIT, WHOLE_SALE_PRICE_TYPE, WHOLE_SALE_PRICE_UNIT, DELETABLE_RECORD_WHEN_UNUSED, IS_MULTI_TERMINAL, CABLE_TYPE, COUPLING_FACTOR, CurrentRating, NominalVoltage, CapacitanceMax, DiameterOuter, WireCrossSection, FlexAreaOverlapMax, FlexAreaOverlapMin, FlexAreaOverlap, OuterDiaMounted, PartTagName, DescText, SpecDate, ReleaseDate, YearOfRelease, MasterPartNo, Status, StandardISO, SupplierInfo, NoPole, ContactGender, PN_committed_int, PN_change, Sp_FW_Diameter_Max, Sp_FW_CrossSection_Min, Sp_FW_RangeProperty, Sp_FW_CrossSection_max, Sp_FW_Resistance_PerMeter, Sp_FW_ShielDiameter_Max, Sp_FW_Shield_Admissible_Resistance_PerMeter, Sp_FW_ShieldType, Sp_FW_CableConstruction, Sp_FW_ProtectionType, Sp_FW_Color, Sp_FW_ColorPattern, Sp_FW_SincetyOfCore, Sp_FW_Course, Sp_FW_MinimumBendRadius, Sp_IS_InnerDiameter, Sp_IS_WireDiameter, Sp_IS_ShrinkingRatio, Sp_CT_Width, Sp_CT_length_projection, Sp_CT_Color, Sp_MT_Type, Sp_MT_Cross_Section_max, Sp_WT_Gender, Sp_WT_BUILDING_METHOD, Sp_WT_Detection, Sp_WT_PullForceTerminal, Sp_WT_RangeProperty, Sp_WT_Cross_Section_min, Sp_WT_Cross_Section_max, Sp_WT_Max_Wire_Diameter, Sp_WT_Min_Wire_Diameter, Sp_FW_CountableInUnits, Sp_FW_SupplyUnitLength, Sp_FW_LeadMaterialPricePerSupplyUnitQty, Sp_FW_LeadMaterialPricePerDeliveryUnitQty, Sp_FW_ConductorLength, Sp_structure_LeadRequired, Sp_FW_SpecificConductorMass, Sp_FW_WireType, Sp_FW_LeadMaterial_AdditionalCosts, Sp_FW_Cross_Section, Sp_IS_OuterDiameter, Sp_IS_ColorNumber, Sp_BS_Duration, Sp_PIN_Connection_Option, Sp_IS_Width, CableNumberOfCores, WireColorCode, PowerConsMax, PROP_CABLECOVER_WIDTH, PROP_CABLECOVER_DIMENSION_A, PROP_CABLECOVER_OVERLAP, DevFunctionsMultiLang, ApplicatorRefCrimp, ApplicatorTypeCrimp, ApplicatorRangeFromCrimp, LabelText, ResistanceMax, PowerDiss, OuterDiameter, OuterDiaMax, WireCrossSectionEquivalent, Overlap, PROP_ARTNUMBER31, PROP_PART_CATEGORY, PROP_PART_NAME, ACCA_DESCRIPTION, ACCA_MODDATE, ACCA_MODUSER, ACCA_SUPPLIER, ACCA_VERSIONDATE, erpnumber = T99RM_ERP_NUMBER, version = VERSION, status = Status, connectortype = 240, gender = GENDER, crosssection = CORE_DIAMETER, ribboncablewidth = 243, ribboncableheight, outerdiameter = T99RM_DIAMETER, LAST_CHANGE_DATE = T99RM_XCHANGED_DATE }

    /// <summary>Kind and value type of a property: one value type flag plus modifiers.</summary>
    [Flags]
    public enum PROP_TYPE { STRING = 0, None = STRING, DOUBLE = 1, BOOL = 2, DATE = 4, COLOR = 8, ENUM = 16, ENUM_TABLE = 32, PROP_TYPE_MULTI_VALUE = 64, User_Property = 128, System_Property = 256, CUSTOM = 512, RUNTIME = 1024, NUM_VAL_UNIT = 2048 }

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

        public static implicit operator PropDef(FLEX_PROPERTY fp) { return PropDefArray.Instance[fp]; }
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

        public IEnumerable<PropDef> GetSystemPropDefs() { return Enum.GetValues(typeof(FLEX_PROPERTY)).Cast<FLEX_PROPERTY>().Where(f => f >= 0).Distinct().Select(f => this[f]); }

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
