// Stand-in for the host's property model used by the SQL library (QUADATO.Harness.Core.Props, QUADATO.Harness.Common units).
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Common
{
    [Flags]
    public enum UNIT_CLASS { NONE = 0, LENGTH = 1, UC_TEMPERATURE = 2, UC2_INTER_CONDUTOR = 3, LENGTH_COORDINATE_SMALL = 4, LENGTH_COORDINATE = 5, CURRENCY = 6, COLOR = 7, MassPerLength = 8, Mass = 9, ELECTRIC_POTENTIAL_DIFFERENCE = 10, SmallLength = 11, Voltage = VOLTAGE, PERUNITLENGTH = 12, NUMERIC = 13, UC_PRICE = 14, UC_WIRE_CROSS_SECTION = 15, CrossSection = 16, CURRENT = 17, VOLTAGE = 18, ELECTRICAL_CAPACITANCE = 19, WIRE_CROSS_SECTION = UC_WIRE_CROSS_SECTION, DISTANCE = 20, UC_DIAMETER = 21, UC_AREA = 22, UC_RESISTANCE_PER_LENGTH = 23, UC_DIAMETER_SMALL = 24, UC_RESISTANCE_PER_LENGTH_SMALL = 25, UC_SHRINKING_RATIO = 26, UC_LENGTH_SMALL = 27, UC_FORCE = 28, UC_CROSS_SECTION = 29, UC_COST_METER = 30, UC_COST_UNIT = 31, UC_WEIGHT = 32, UC_DENSITY = 33, ACTIVE_POWER = 34, Micrometer = 35, MECH_WORK = 36, ELECTRICAL_RESISTANCE = 37 }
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
        MATERIAL_NAME, PATTERN_NAME, T99RM_WEIGHT = 24, T99RM_WEIGHTG = 25, PC_DIAMETER = 26, COLOR = 27, MATERIAL_DESCRIPTION = 28, T99RM_HPD_COLOR = 29, T99RM_PART_NO = 30, T99RM_WALL_THICKNESS = 31, T99RM_SURFACE_COVERAGE = 32, T99RM_MATERIAL_COMPOSITION = 33, SEAL = 34, GENDER = 35, WIRELENGTH = 36, DESIRED_ROLL_LENGTH = 37, T99RM_LOOM_DEVIATION = 38, T99RM_DIAMETER = 39, CUSTOM_MANUFACTURER_NAME = 40, ORDER_NUMBERX = 41, ORDER_NUMBER = 42, PACKAGING_UNIT = 43, PRICE_PER_UNIT = 44, PRICE = 45, T99RM_TEMPERATURE_RANGE = 46, _3DPARTS_MATERIAL = 47, T99RM_HPD_LABEL_COMMENT = 48, T99RM_HPD_LABEL_TYPE = 49, T99RM_LONG_TEXT = 50, NAME = 51, PITCH = 52, T99RM_HPD_CRIMPAP_COMMENT1 = 53, T99RM_HPD_CRIMPAP_COMMENT2 = 54, T99RM_HPD_CRIMPAP_COMMENT3 = 55, T99RM_TOLERANCE = 56, T99RM_RESISTANCE = 57, COLOR_CODE = 58, PART_NUMBER = 59, INNER_COLOR = 60, VOLTAGE = 61, RESISTANCE_PER_UNIT_LENGTH = 62, INIT_PO = 63, INDUKCNOST = 64, KAPACITA = 65, L_DIN = 66, HALOGEN_OFF = 67, ADDITIONAL_PARTS = 68, RETENTION_FORCE = 69, CONNECTION_TYPE = 70, STRIP_LENGTH = 71, MECH_SECUR_ELEMENT = 72, ART_NR = 73, T99RM_CURRENT = 74, T99RM_FUSE_TIME = 75, T99RM_CABLE_TYPE = 76, T99RM_NUMBER_OF_CONDUCTORS = 77, ARTICLE_NUMBER = 78, PLATING = 79, FUNCTION_TYPE = 80, MATERIAL_CODE = 81, SPECIFICATION = 82, T99RM_REVISION = 83, T99RM_CLASS = 84, T99RM_DESCRIPTION = 85, T99RM_CREATED_USER = 86, T99RM_CREATED_DATE = 87, T99RM_CHANGED_USER = 88, T99RM_XCHANGED_DATE = 89, T99RM_ERP_NUMBER = 90, T99RM_LENGTH = 91, T99RM_VOLTAGE = 92, T99RM_LUMINOUS_VALUE = 93, T99RM_CAPACITY = 94, HFE = 95, WIDTH = 96, SHRINK_RATIO = 97, PROTECTION_SPECIFICATION = 98, MIN_BENDING_RADIUS_COEFF = 99, PART_STATUS = 100, PIN_COUNT = 101, STRIP_COLOR = 102, CORE_DIAMETER = 103, PART = 104, PROPERTY_PART_NAME = 105, PROPERTY_MANUFACTURER_TYPE_DESCRIPTION = 106, PROPERTY_ARTICLE_NUMBER = 107, PROPERTY_BUNDLE_LENGTH = 108, RELATED_ART_ID = 109, MANUFACTURER_ARTNO = 110, MDM_MAPPING_STATUS = 111, CONNECTOR_TYPE = 112, CONTENT_MEDIA = 113, UUID = 114, AFFECTED_DOCUMENTS = 115, MANUFACTURER_TYPE_DESCRIPTION = 116, IMAGE_FILE = 117, VOLUME = 118, CURVELESS_LENGTH = 119, CHILDREN = 120, QUANTITY_UNIT = 121, REQUIRED_COMPONENTS = 122, COMPONENT_TEXT = 123, COMPONENT_NUMBER = 124, COMPONENT_IDS = 125, ENG_C_TYPE_NUMMERIC = 126, DATA_OF_CREATION = 127, WHOLE_SALE_PRICE_TYPE_UNIT = 128, WHOLE_SALE_PRICE_TYPE = 129, WHOLE_SALE_PRICE_UNIT = 130, DELETABLE_RECORD_WHEN_UNUSED = 131, IS_MULTI_TERMINAL = 132, CABLE_TYPE = 133, COUPLING_FACTOR = 134, CurrentRating = 135, NominalVoltage = 136, CapacitanceMax = 137, DiameterOuter = 138, WireCrossSection = 139, FlexAreaOverlapMax = 140, FlexAreaOverlapMin = 141, FlexAreaOverlap = 142, OuterDiaMounted = 143, PartTagName = 144, DescText = 145, SpecDate = 146, ReleaseDate = 147, YearOfRelease = 148, MasterPartNo = 149, Status = 150, StandardISO = 151, SupplierInfo = 152, NoPole = 153, ContactGender = 154, PN_committed_int = 155, PN_change = 156, Sp_FW_Diameter_Max = 157, Sp_FW_CrossSection_Min = 158, Sp_FW_RangeProperty = 159, Sp_FW_CrossSection_max = 160, Sp_FW_Resistance_PerMeter = 161, Sp_FW_ShielDiameter_Max = 162, Sp_FW_Shield_Admissible_Resistance_PerMeter = 163, Sp_FW_ShieldType = 164, Sp_FW_CableConstruction = 165, Sp_FW_ProtectionType = 166, Sp_FW_Color = 167, Sp_FW_ColorPattern = 168, Sp_FW_SincetyOfCore = 169, Sp_FW_Course = 170, Sp_FW_MinimumBendRadius = 171, Sp_IS_InnerDiameter = 172, Sp_IS_WireDiameter = 173, Sp_IS_ShrinkingRatio = 174, Sp_CT_Width = 175, Sp_CT_length_projection = 176, Sp_CT_Color = 177, Sp_MT_Type = 178, Sp_MT_Cross_Section_max = 179, Sp_WT_Gender = 180, Sp_WT_BUILDING_METHOD = 181, Sp_WT_Detection = 182, Sp_WT_PullForceTerminal = 183, Sp_WT_RangeProperty = 184, Sp_WT_Cross_Section_min = 185, Sp_WT_Cross_Section_max = 186, Sp_WT_Max_Wire_Diameter = 187, Sp_WT_Min_Wire_Diameter = 188, Sp_FW_CountableInUnits = 189, Sp_FW_SupplyUnitLength = 190, Sp_FW_LeadMaterialPricePerSupplyUnitQty = 191, Sp_FW_LeadMaterialPricePerDeliveryUnitQty = 192, Sp_FW_ConductorLength = 193, Sp_structure_LeadRequired = 194, Sp_FW_SpecificConductorMass = 195, Sp_FW_WireType = 196, Sp_FW_LeadMaterial_AdditionalCosts = 197, Sp_FW_Cross_Section = 198, Sp_IS_OuterDiameter = 199, Sp_IS_ColorNumber = 200, Sp_BS_Duration = 201, Sp_PIN_Connection_Option = 202, Sp_IS_Width = 203, CableNumberOfCores = 204, WireColorCode = 205, PowerConsMax = 206, PROP_CABLECOVER_WIDTH = 207, PROP_CABLECOVER_DIMENSION_A = 208, PROP_CABLECOVER_OVERLAP = 209, DevFunctionsMultiLang = 210, ApplicatorRefCrimp = 211, ApplicatorTypeCrimp = 212, ApplicatorRangeFromCrimp = 213, LabelText = 214, ResistanceMax = 215, PowerDiss = 216, OuterDiameter = 217, OuterDiaMax = 218, WireCrossSectionEquivalent = 219, Overlap = 220, PROP_ARTNUMBER31 = 221, PROP_PART_CATEGORY = 222, PROP_PART_NAME = 223, ACCA_DESCRIPTION = 224, ACCA_MODDATE = 225, ACCA_MODUSER = 226, ACCA_SUPPLIER = 227, ACCA_VERSIONDATE = 228, erpnumber = 229, version = 230, status = 231, connectortype = 232, gender = 233, crosssection = 234, ribboncablewidth = 235, ribboncableheight = 236, outerdiameter = 237, LAST_CHANGE_DATE = 238 }

    /// <summary>Kind and value type of a property: one value type flag plus modifiers.</summary>
    [Flags]
    public enum PROP_TYPE { STRING = 0, DOUBLE = 1, BOOL = 2, DATE = 4, COLOR = 8, ENUM = 16, ENUM_TABLE = 32, PROP_TYPE_MULTI_VALUE = 64, User_Property = 128, CUSTOM = 256, RUNTIME = 512, NUM_VAL_UNIT = 1024 }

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
