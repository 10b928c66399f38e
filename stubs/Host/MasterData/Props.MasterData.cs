// Stand-in for the host's property values, units and part names as the master-data mapping uses them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.MathLib.Styling;

namespace QUADATO.Harness.Common
{
    /// <summary>A unit of a unit class: Factor converts a value in this unit to the class's base unit.</summary>
    public class Unit
    {
        public Unit(UNIT id, string name, double factor) { UnitID = id; Name = name; Factor = factor; }
        public UNIT UnitID { get; }
        public int ID { get { return (int)UnitID; } }
        public string Name { get; }
        public double Factor { get; }
    }

    public class UnitClass
    {
        public UnitClass(UNIT_CLASS cls, params Unit[] units) { Class = cls; Units = units.ToDictionary(u => u.ID); _default = units.FirstOrDefault(); }
        private readonly Unit _default;
        public UNIT_CLASS Class { get; }
        /// <summary>The units of the class by unit id.</summary>
        public Dictionary<int, Unit> Units { get; }
        public Unit DefaultUnit { get { return _default ?? new Unit(UNIT.DIMENSIONLESS, "", 1); } }
        public Unit Find(UNIT unit) { Unit u; return Units.TryGetValue((int)unit, out u) ? u : null; }
        /// <summary>From a value in the given unit to the base unit.</summary>
        public double ValueFromUnit(double value, UNIT unit) { return value * (Find(unit)?.Factor ?? 1); }
        /// <summary>From the base unit to a value in the given unit.</summary>
        public double ValueToUnit(double value, int unit, bool round = false)
        {
            var v = value / (Find((UNIT)unit)?.Factor ?? 1);
            return round ? Math.Round(v, Core.Settings.Settings.GetUnits().ValidDigits) : v;
        }
    }

    /// <summary>The unit classes and the reading of "number unit" texts.</summary>
    public class UnitClassHolder
    {
        public static UnitClassHolder Instance { get { return Singleton<UnitClassHolder>.Instance; } }
        private readonly Dictionary<UNIT_CLASS, UnitClass> _classes = new Dictionary<UNIT_CLASS, UnitClass>();
        private static readonly Regex NumberAndUnit = new Regex(@"^\s*([-+]?[0-9]*[.,]?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*(\S*)\s*$");

        public UnitClassHolder()
        {
            var length = new[] { new Unit(UNIT.MM, "mm", 0.001), new Unit(UNIT.METER, "m", 1), new Unit(UNIT.DUIM_SIGN, "\"", 0.0254) };
            foreach (var c in new[] { UNIT_CLASS.LENGTH, UNIT_CLASS.UC2_INTER_CONDUTOR, UNIT_CLASS.LENGTH_COORDINATE, UNIT_CLASS.SmallLength, UNIT_CLASS.DISTANCE, UNIT_CLASS.UC_DIAMETER, UNIT_CLASS.UC_DIAMETER_SMALL, UNIT_CLASS.UC_LENGTH_SMALL })
                _classes[c] = new UnitClass(c, length);
            // The wire solver reads core cross-sections in the small-coordinate class.
            var area = new[] { new Unit(UNIT.MM2, "mm2", 1), new Unit(UNIT.AWG, "AWG", 1) };
            foreach (var c in new[] { UNIT_CLASS.LENGTH_COORDINATE_SMALL, UNIT_CLASS.UC_WIRE_CROSS_SECTION, UNIT_CLASS.UC_CROSS_SECTION, UNIT_CLASS.CrossSection })
                _classes[c] = new UnitClass(c, area);
            _classes[UNIT_CLASS.Mass] = new UnitClass(UNIT_CLASS.Mass, new Unit(UNIT.KG, "kg", 1));
            _classes[UNIT_CLASS.CURRENCY] = new UnitClass(UNIT_CLASS.CURRENCY, new Unit(UNIT.EUR, "EUR", 1), new Unit(UNIT.USD, "USD", 1));
            _classes[UNIT_CLASS.PERUNITLENGTH] = new UnitClass(UNIT_CLASS.PERUNITLENGTH, new Unit(UNIT.DIMENSIONLESS, "", 1));
        }

        public UnitClassHolder Classes { get { return this; } }

        public UnitClass this[UNIT_CLASS cls]
        {
            get { UnitClass c; return _classes.TryGetValue(cls, out c) ? c : (_classes[cls] = new UnitClass(cls, new Unit(UNIT.DIMENSIONLESS, "", 1))); }
        }

        private static bool TryNumber(string s, out double d) { return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d); }

        /// <summary>Reads "12.5 mm": the value in the base unit, the unit named in the text.</summary>
        public bool ResolveUnitAndValue(string text, UnitClass cls, out ValueHolder value, out Unit unit)
        {
            value = new ValueHolder(); unit = null;
            var m = NumberAndUnit.Match(text ?? "");
            double d;
            if (!m.Success || m.Groups[2].Value.Length == 0 || !TryNumber(m.Groups[1].Value, out d)) return false;
            unit = cls.Units.Values.FirstOrDefault(u => string.Equals(u.Name, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            if (unit == null) return false;
            value = new ValueHolder(d * unit.Factor, text.Trim()) { UNIT = unit.ID };
            return true;
        }

        public bool ResolveUnit(string name, UnitClass cls, out Unit unit)
        {
            unit = cls.Units.Values.FirstOrDefault(u => string.Equals(u.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
            return unit != null;
        }

        /// <summary>A user property named description: numeric with its unit when the text reads as "number unit" of a known unit, else text.</summary>
        public Property ParseCustomProperty(string text, string description, PROP_TYPE type)
        {
            foreach (var cls in _classes.Values.ToList())
            {
                ValueHolder vh; Unit unit;
                if (ResolveUnitAndValue(text, cls, out vh, out unit))
                    return new Property(new PropDef(cls.Class, description, type | PROP_TYPE.DOUBLE), vh) { Unit = unit.Name };
            }
            double d;
            if (TryNumber(text ?? "", out d))
                return new Property(new PropDef(UNIT_CLASS.NUMERIC, description, type | PROP_TYPE.DOUBLE), new ValueHolder(d, text.Trim()));
            return new Property(new PropDef(UNIT_CLASS.NONE, description, type), new ValueHolder(text ?? ""));
        }

        /// <summary>Reads a bare number, taken to be in the given unit.</summary>
        public bool SplitUnitAndValue(string text, Unit defaultUnit, ref ValueHolder value)
        {
            var m = NumberAndUnit.Match(text ?? "");
            double d;
            if (!m.Success || m.Groups[2].Value.Length != 0 || !TryNumber(m.Groups[1].Value, out d)) return false;
            value = new ValueHolder(d, text.Trim()) { NumVal_Lower = d, UNIT = defaultUnit.ID };
            return true;
        }
    }

    public static partial class UnitClassExtensions
    {
        public static UnitClass ToUnitClass(this UNIT_CLASS cls) { return UnitClassHolder.Instance[cls]; }
    }
}

namespace QUADATO.Harness.Core.Settings
{
    public class UnitSettings
    {
        public int ValidDigits { get; set; } = 3;
        public Unit GetDefaultUnit(UnitClass cls) { return cls.DefaultUnit; }
        /// <summary>Id of the default unit of the class.</summary>
        public int GetDefaultUnit(UNIT_CLASS cls) { return cls.ToUnitClass().DefaultUnit.ID; }
    }

    public partial class Settings
    {
        private static readonly UnitSettings Units = new UnitSettings();
        public static UnitSettings GetUnits() { return Units; }
    }
}

namespace QUADATO.Harness.Core.Props
{
    public partial class ValueHolder
    {
        public ValueHolder() { StrVal = ""; }
        public ValueHolder(double num, string str) { NumVal = num; StrVal = str; }
        public ValueHolder(double num, QUADATO.Harness.Common.UNIT unit) { NumVal = num; UNIT = (int)unit; StrVal = num.ToString(CultureInfo.InvariantCulture); }
        public ValueHolder(FlexColor color) : this(color.Argb, "#" + color.ToHex()) { }

        public bool IsStrValEmpty() { return string.IsNullOrEmpty(StrVal); }
        public bool IsValueEmpty() { return IsStrValEmpty() && NumVal == 0; }
        public void SetUp(double num, string str) { NumVal = num; StrVal = str; }

        /// <summary>The number in the default unit of the class.</summary>
        public double GetValueInUnit(UNIT_CLASS cls) { var c = cls.ToUnitClass(); return c.ValueToUnit(NumVal, (int)c.DefaultUnit.UnitID); }

        /// <summary>The number as text in this holder's unit, with the unit name if asked, cut to maxLen.</summary>
        public string GetStrValFromNum(UNIT_CLASS cls, int maxLen, bool includeUnit)
        {
            var c = cls.ToUnitClass();
            var unit = c.Find((QUADATO.Harness.Common.UNIT)UNIT) ?? c.DefaultUnit;
            var s = Math.Round(c.ValueToUnit(NumVal, (int)unit.UnitID), Settings.Settings.GetUnits().ValidDigits).ToString(CultureInfo.InvariantCulture);
            if (includeUnit && unit.Name.Length > 0) s += " " + unit.Name;
            return s.Length > maxLen ? s.Substring(0, maxLen) : s;
        }

        public void ConvertToStrVal(UNIT_CLASS cls) { StrVal = GetStrValFromNum(cls, int.MaxValue, true); }

        public static DateTime ToDateTime(double num) { return DateTime.FromFileTime((long)num); }

        /// <summary>Reads a date text into the holder (number: file time, text: as given).</summary>
        public static bool ParseDate(string text, ValueHolder holder)
        {
            DateTime d;
            if (holder == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                && !DateTime.TryParse(text, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out d)) return false;
            holder.NumVal = d.ToFileTime(); holder.StrVal = text;
            return true;
        }
    }

    public partial class Property
    {
        public Property(FLEX_PROPERTY fp, ValueHolder value) : this(PropDefArray.Instance[fp], value) { }
        public string Unit { get; set; }
        public string ValueString() { return ValueHolder?.StrVal ?? ""; }
        public static explicit operator bool(Property p) { return p.ValueHolder != null && p.ValueHolder.NumVal != 0; }
        public static explicit operator FlexColor(Property p) { return new FlexColor { Argb = (int)p.ValueHolder.NumVal }; }
    }
}

namespace QUADATO.Harness.MathLib.Styling
{
    public partial struct FlexColor
    {
        private static readonly Dictionary<string, int> Codes = new Dictionary<string, int>
        {
            { "BK", unchecked((int)0xFF000000) }, { "WH", unchecked((int)0xFFFFFFFF) }, { "RD", unchecked((int)0xFFFF0000) }, { "GN", unchecked((int)0xFF00FF00) },
            { "BU", unchecked((int)0xFF0000FF) }, { "YE", unchecked((int)0xFFFFFF00) }, { "BN", unchecked((int)0xFF8B4513) }, { "GY", unchecked((int)0xFF808080) },
            { "OG", unchecked((int)0xFFFFA500) }, { "VT", unchecked((int)0xFF8000FF) }, { "PK", unchecked((int)0xFFFFC0CB) },
        };

        public int A255() { return (Argb >> 24) & 0xFF; }
        public string ToHex() { return Argb.ToString("x8"); }
        public static FlexColor? ParseColorCode(string code) { int v; return code != null && Codes.TryGetValue(code, out v) ? new FlexColor { Argb = v } : (FlexColor?)null; }
        public static FlexColor? ParseHexStr(string hex) { int v; return int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? new FlexColor { Argb = v } : (FlexColor?)null; }
        public static bool TryGetColorCode(FlexColor color, out string code) { code = Codes.FirstOrDefault(c => c.Value == color.Argb).Key; return code != null; }
    }
}

namespace QUADATO.Harness.Core.Library
{
    using QUADATO.Harness.Core.LibEntities.Enums;

    public partial class PartnameValue
    {
        public PartnameValue() { }
    }

    public partial class GenericPart
    {
        public List<PartValidationRule> FailedRules { get; } = new List<PartValidationRule>();
    }

    public partial class PropertyCollection
    {
        public bool TryGetValue(FLEX_PROPERTY fp, out Property p) { p = this[fp]; return p != null; }
        public bool Remove(FLEX_PROPERTY fp) { return _items.Remove(fp.ToString()); }
    }
}
