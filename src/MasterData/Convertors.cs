/*
 * Converts between raw database column values and ValueHolder, in both directions, and each public
 * method reports success through its bool result and hands back the converted value through an out
 * parameter. The readers turn DBNull into an empty holder with success and reject values of any
 * other unexpected CLR type. The numeric writers reject a null holder and write null data for a
 * holder whose text is empty. Writing a number as text reuses the reader: StringToGeneralVH
 * re-parses the stored text to decide whether that text can be written as is, with a unit
 * appended, or must be rebuilt from the number.
 */
using System;
using System.Globalization;

using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Exceptions;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public static class Convertors
    {
        public static bool StringToVHString(object data, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();

            if (data is DBNull)
            {
                return true; // empty string will be assigned to the value holder
            }

            var str = data as string;
            // Any other CLR type, such as an int column, is rejected with false, and the out
            // holder stays the fresh empty one.
            if (str == null)
            {
                return false;
            }

            valueHolder.StrVal = str; // No operation being done here
            return true;
        }

        public static bool StringToVHDate(object data, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();

            if (data is DBNull)
            {
                return true;    // empty string will be assigned to the value holder
            }

            var str = data as string;
            if (str == null)
            {
                return false;
            }

            // Blank or whitespace text counts as success and leaves the holder empty; otherwise
            // success depends on ValueHolder.ParseDate reporting that it parsed the text. On
            // failure the raw text is kept in StrVal, so the caller can still see what was read.
            if ( !(str.IsNullOrWhiteSpace() || ValueHolder.ParseDate(str, valueHolder)) )
            {
                valueHolder.StrVal = str;
                return false;
            }

            return true;
        }

        public static bool StringToGeneralVH(object data, UNIT unit, UNIT_CLASS unitClass, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();    // empty string will be assigned to the new value holder by default

            if (data is DBNull)
            {
                return true;    // empty value holder will be assigned
            }

            var str = data as string;
            if (str == null)
            {
                return false;
            }

            if (str.IsNullOrWhiteSpace())
            {
                return true;    // preserving the default value holder
            }

            Unit resolvedUnit;

            var isResolved = false;

            var uC = unitClass.ToUnitClass();

            // The resolver's out parameter replaces the holder created above, so from here on
            // valueHolder is whatever the resolver produced, even when it fails. On success the
            // holder is kept exactly as the resolver built it, because isResolved stays false and
            // the unit conversion below is skipped.
            if (!UnitClassHolder.Instance.ResolveUnitAndValue(str, uC, out valueHolder, out resolvedUnit))
            {
                // Fallback: split the text into number and unit using the default unit of the
                // UC2_INTER_CONDUTOR class, filling the holder by ref. If this also fails, the raw
                // text is kept in StrVal and false is returned.
                isResolved = UnitClassHolder.Instance.SplitUnitAndValue(str, UNIT_CLASS.UC2_INTER_CONDUTOR.ToUnitClass().DefaultUnit, ref valueHolder);
                if (!isResolved)
                {
                    valueHolder.StrVal = str;

                    return false;
                }
            }

            // Only a value obtained through the fallback split reaches this block. Both NumVal and
            // NumVal_Lower are converted with ValueFromUnit using the requested class's default
            // unit, and UNIT records that unit's ID.
            if (isResolved)
            {
                var defaultUnit = Settings.GetUnits().GetDefaultUnit(uC);

                valueHolder.NumVal = uC.ValueFromUnit(valueHolder.NumVal, defaultUnit.UnitID);
                valueHolder.NumVal_Lower = uC.ValueFromUnit(valueHolder.NumVal_Lower, defaultUnit.UnitID);
                valueHolder.UNIT = defaultUnit.ID;
            }

            return true;
        }

        public static bool DoubleToVHDouble(object data, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();
            if (data is DBNull)
            {
                return true;
            }
            if (data is double)
            {
                var value = (double)data;
                // StrVal holds the number rounded to ValidDigits decimal places in invariant
                // culture, while NumVal keeps full precision; for example, with ValidDigits 3 the
                // value 1.23456 gives NumVal 1.23456 and StrVal "1.235".
                valueHolder = new ValueHolder(value, Math.Round(value, Settings.GetUnits().ValidDigits).ToString(CultureInfo.InvariantCulture));
                return true;
            }

            return false;
        }

        public static bool DoubleWithUnitToVHDouble(object data, UNIT unit, UNIT_CLASS unitClass, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();
            if (data is DBNull)
            {
                return true;
            }
            if (data is double)
            {
                var doubleValue = (double)data;
                var strValue = Math.Round(doubleValue, Settings.GetUnits().ValidDigits).ToString(CultureInfo.InvariantCulture);
                // NumVal is converted from the given unit with ValueFromUnit, while StrVal keeps
                // the rounded number as it was in that unit and UNIT records that unit, so the
                // text and the number can differ in scale.
                valueHolder = new ValueHolder(unitClass.ToUnitClass().ValueFromUnit(doubleValue, unit), strValue) { UNIT = (int)unit };
                return true;
            }

            return false;
        }

        public static bool DecimalToVHDouble(object data, out ValueHolder valueHolder)
        {
            valueHolder = new ValueHolder();
            if (data is DBNull)
            {
                return true;
            }
            if (data is decimal)
            {
                // The decimal is cast to double before rounding, so any digits beyond double
                // precision are lost.
                var value = (double)(decimal)data;
                valueHolder = new ValueHolder(value, Math.Round(value, Settings.GetUnits().ValidDigits).ToString(CultureInfo.InvariantCulture));
                return true;
            }
            return false;
        }

        public static bool VHStringToString(ValueHolder valueHolder, out object data)
        {
            // There is no empty check: an empty string is passed on as is and counts as success,
            // and only a null holder or a null StrVal fails.
            data = valueHolder?.StrVal;
            return data != null;
        }

        public static bool VHDoubleToDouble(ValueHolder valueHolder, out object data)
        {
            data = null;
            if (valueHolder == null)
            {
                return false;
            }

            if (!valueHolder.IsStrValEmpty()) // if value holder is empty we assign null to the MD
            {
                data = valueHolder.NumVal;
            }

            return true;
        }

        public static bool VHDoubleToDoubleInUnit(ValueHolder valueHolder, UNIT unit, UNIT_CLASS unitClass, int? DBStrLen, out object data)
        {
            data = null;
            if (valueHolder == null)
            {
                return false;
            }

            if (!valueHolder.IsStrValEmpty()) // if value holder is empty we assign null to the MD
            {
                data = unitClass.ToUnitClass().ValueToUnit(valueHolder.NumVal, (int)unit);
            }

            return true;
        }

        public static bool VHDateToString(ValueHolder valueHolder, out object data)
        {
            try
            {
                data = null;

                if (valueHolder != null)
                {
                    // Empty text is written as an empty string and counts as success. Otherwise
                    // the number is turned into a DateTime and formatted as day.month.year with
                    // 24-hour time, independent of the current culture.
                    data = valueHolder.IsStrValEmpty() ? "" : ValueHolder.ToDateTime(valueHolder.NumVal).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                }
                return data != null;
            }
            catch (ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException from the conversion or the formatting becomes a
                // failed conversion with null data.
                data = null;
                return false;
            }
        }

        public static bool VHDateToDate(ValueHolder valueHolder, out object data)
        {
            data = null;
            // Unlike the numeric writers, this checks IsValueEmpty, and an empty or null holder
            // yields null data and false rather than true.
            if (valueHolder?.IsValueEmpty() == false) // if value holder is empty we assign null to the MD
            {
                data = valueHolder.DateTime;
            }
            return data != null;
        }

        public static bool VHDoubleToString(ValueHolder valueHolder, UNIT unit, UNIT_CLASS unitClass, int? DBStrLen, out object data)
        {
            return VHDoubleToString(valueHolder, unitClass, DBStrLen, out data, true);
        }

        public static bool VHDoubleToString(ValueHolder valueHolder, UNIT_CLASS unitClass, int? DBStrLen, out object data, bool includeUnit)
        {
            data = null;
            if (valueHolder == null)
            {
                return false;
            }

            if (!valueHolder.IsStrValEmpty())
            {
                // The original text is reused only when re-parsing it yields exactly the same
                // NumVal, which shows the number has not been changed since the text was read.
                if (DoesStrvalCorrespondToNumval(valueHolder, unitClass))
                {
                    var strVal = valueHolder.StrVal;
                    if (includeUnit)
                    {
                        strVal = EnsureUnit(valueHolder.StrVal, unitClass);
                    }

                    // The length check is strict. With DBStrLen 8, a 7-character string is written
                    // unchanged, but an 8-character one falls through and is rebuilt.
                    if (!DBStrLen.HasValue || strVal.Length < DBStrLen.Value)
                    {
                        data = strVal; // if value holder hasn't been modified preserving original value
                        return true;
                    }
                }
                // Reached when the text no longer matches the number or is too long. The text is
                // regenerated from NumVal, passing DBStrLen as the length limit, or int.MaxValue
                // when no length is given.
                data = DBStrLen.HasValue ? valueHolder.GetStrValFromNum(unitClass, DBStrLen.Value, includeUnit) : valueHolder.GetStrValFromNum(unitClass, int.MaxValue, includeUnit);
            }
            return true;
        }

        public static bool VHDoubleToDecimal(ValueHolder valueHolder, out object data)
        {
            data = null;
            if (valueHolder == null)
            {
                return false;
            }

            if (!valueHolder.IsStrValEmpty()) // if value holder is empty we assign null to the MD
            {
                // An explicit double-to-decimal cast throws OverflowException for NaN, infinity or
                // values outside the decimal range.
                data = (decimal)valueHolder.NumVal;
            }

            return true;
        }

        private static bool DoesStrvalCorrespondToNumval(ValueHolder vh, UNIT_CLASS unitClass)
        {
            if (vh == null)
            {
                return false;
            }
            // Parses with UNIT_INVALID and the given class, so the text goes through the same
            // resolution as when it was read from the database; text that cannot be parsed counts
            // as not matching.
            if (!StringToGeneralVH(vh.StrVal, UNIT.UNIT_INVALID, unitClass, out var numVH))
            {
                return false;
            }

            var val = vh.NumVal;
            // Equality is exact on doubles, so a number recomputed even slightly differently makes
            // the caller rebuild the text.
            return val.Equals(numVH?.NumVal);
        }

        private static string EnsureUnit(string strVal, UNIT_CLASS unitClass)
        {
            var uc = unitClass.ToUnitClass();

            // Text that already resolves to a value with a unit of this class is returned
            // unchanged. Otherwise a space and the class's default unit name are appended, so
            // "12.5" becomes "12.5 " followed by that name.
            if (!UnitClassHolder.Instance.ResolveUnitAndValue(strVal, uc, out _, out var _))
            {
                // This overload of GetDefaultUnit yields an index into uc.Units, unlike the unit
                // object used when reading a value.
                var unitIndex = Settings.GetUnits().GetDefaultUnit(unitClass);
                var defaulUnit = uc.Units[unitIndex];
                return strVal + " " + defaulUnit.Name;
            }

            return strVal;
        }
    }
}
