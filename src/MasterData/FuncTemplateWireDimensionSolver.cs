/*
 * Reads a part variant's stored wire cross-section value and unit code and parses a wire dimension
 * text into a matching diameter and cross-section pair. GetDefaultsForFTUnits turns the stored
 * unit code into CpmWireUnitSettings by looking it up in two parallel 13-entry tables, one of
 * platform units and one of unit texts. ParseCrosssectionDiameter then takes those settings as its
 * fallback unit and value. It works out which of the two dimensions the text gives and derives the
 * other through the Wire conversion helpers. It also picks the unit of the derived value from the
 * settings or from the project default unit.
 */
using System;
using System.Collections.Generic;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using SqlHelpers = QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.StdProviders.SqlCommon;

namespace QUADATO.Harness.StdProviders.MasterData
{
    public static class FuncTemplateWireDimensionSolver
    {
        private static Constants.Cpm Cpm => TableList.Cpm;

        #region CpmUnitsValues
        /// <summary>
        /// Indexed by the stored unit code, so it must stay in step with _wireCrossSectionCpmUnits
        /// entry for entry; for example, code 3 maps to AWG in both tables.
        /// </summary>
        private static readonly UNIT[] _wireCrossSectionHpDUnits = {
            UNIT.MM,//0 
            UNIT.MM2,//1
            UNIT.MM2,//2 
            UNIT.AWG,//3
            UNIT.MM,//4
            UNIT.MM,//5 
            UNIT.MM,//6 
            UNIT.DUIM_SIGN,//7 
            UNIT.DUIM_SIGN,//8 
            UNIT.DUIM_SIGN,//9 
            UNIT.MM,//10 
            UNIT.MM,//11 
            UNIT.MM//12 
                                        };
        internal static string[] _wireCrossSectionCpmUnits = {
            "-project default!!!-", //0
            "mm2",//1
            "mm2",//2
            "AWG",//3
            "mm",//4
            "KCM",//5
            "MCM",//6
            "Zoll",//7
            "\"",//8
            "inch",//9
            "μm",//10
            "kcmil",//11
            "μm2",//12
                                        };
        #endregion CpmUnitsValues

        /// <summary>
        /// Codes counted as cross-section units; the others (4, 7 to 10) are length units, and code
        /// 0 is handled separately in IsCrosssectionUnit.
        /// </summary>
        internal static int[] _crossSectionIndices = {
                                    1, //{"mm2"},
                                    2, //{"mm2"},
                                    3, //{"AWG"},
                                    5, //{"KCM"},
                                    6, //{"MCM"},
                                    11,//{"kcmil"},
                                    12, //{"μm2"},
                                                      };

        public enum TypeOfWireDimension
        {
            Undefined,
            Crosssection,
            Diameter
        }

        internal static bool IsCrossSection(int idx) => _crossSectionIndices.Contains(idx);
        /// <summary>
        /// Expects a code from 0 to 12, because both tables are indexed directly by it. For
        /// example, 3 gives "AWG", UNIT.AWG and true, while 4 gives "mm", UNIT.MM and false. Code 0
        /// returns the default unit of the small length class and always reports a cross-section
        /// unit.
        /// </summary>
        internal static bool IsCrosssectionUnit(int cpmUnit, out string hpdUnit,out int hpdUnitNum)
        {
            hpdUnitNum = (int)_wireCrossSectionHpDUnits[cpmUnit];
            if (cpmUnit == 0)//0 is value for default unit
            {
                var unit = Settings.GetUnits().GetDefaultUnit(UNIT_CLASS.LENGTH_COORDINATE_SMALL.ToUnitClass());
                hpdUnit = unit.Name;
                hpdUnitNum = unit.ID;
                return true;
            }
            hpdUnit = _wireCrossSectionCpmUnits[cpmUnit];
            return IsCrossSection(cpmUnit);
        }

        /// <summary>
        /// Matched against unit texts; GetDefaultsForFTUnits gets these texts from
        /// _wireCrossSectionCpmUnits. A matching unit is never used as the unit of a derived value
        /// in ParseCrosssectionDiameter.
        /// </summary>
        private static readonly string[] _nonSupportedUnits = new string[] { "KCM", "MCM", "kcmil", "μm", "μm2" };

        private static readonly Dictionary<UNIT, int> _supportedCrossSectionUnits = new Dictionary<UNIT, int>()
        {
            {UNIT.MM2,1 },{UNIT.AWG,3 }
        };

        /// <summary>
        /// Gives the stored unit code for a platform unit: MM2 gives 1 and AWG gives 3. For any
        /// other unit it returns false with indexCpm left at 0.
        /// </summary>
        public static bool IsCrossSectionUnitSupportedInPlatform(UNIT hpdUnit, out int indexCpm)
        {
            indexCpm = 0;
            if (_supportedCrossSectionUnits.ContainsKey(hpdUnit))
            {
                indexCpm = _supportedCrossSectionUnits[hpdUnit];
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reads the first variant row matching both the part id and the variant id. A missing
        /// value becomes an empty string, and a missing unit code falls back to 1 (mm2).
        /// </summary>
        public static CpmWireUnitSettings GetDefaultsForFTUnits(System.Data.IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            var unitSett = new CpmWireUnitSettings();
            var unitResult = new SqlHelpers.Select(Cpm.Variant.WireCrossSection, Cpm.Variant.WireCrossSectionUnit)
            {
                Top = 1,
                From = Cpm.Variant.TableName,
                Where = (Cpm.Variant.Id == cpmPartId) & (Cpm.Variant.VariantId == cpmVariantId)
            }.GetRow(transaction);
            unitSett.ValueForCrosssection = unitResult[Cpm.Variant.WireCrossSection] as string ?? "";
            var cpmunit = SqlHelpers.SqlHelper.SafeCastValue<short>(unitResult[Cpm.Variant.WireCrossSectionUnit]) ?? 1;
            unitSett.IsCrosssection = IsCrosssectionUnit(cpmunit, out var unitFromCpm, out var unitFromCpmHpd);
            unitSett.UnitFromCpm = unitFromCpm;
            unitSett.UnitFromCpmMappedToHpdUnit = unitFromCpmHpd;
            return unitSett;
        }
        /// <summary>
        /// Returns false only when neither the value nor the stored value resolves. Otherwise the
        /// out values hold the parsed dimension and the one derived from it, and type tells which
        /// dimension was parsed.
        /// </summary>
        public static bool ParseCrosssectionDiameter(string value,CpmWireUnitSettings unitSettings, out ValueHolder diameter, out ValueHolder crossection, out TypeOfWireDimension type)
        {
            diameter = new ValueHolder();
            crossection = new ValueHolder();
            type = TypeOfWireDimension.Undefined;
            if (value.IsEmpty() && unitSettings.ValueForCrosssection.IsEmpty())
            {
                return false;
            }
            Unit unit;
            bool isDiameter = false;
            bool isCrossection = false;
            var mapper = UNIT_CLASS.LENGTH_COORDINATE_SMALL.ToUnitClass();
            var mapper2 = UNIT_CLASS.LENGTH_COORDINATE.ToUnitClass();
            ValueHolder valueholder = new ValueHolder();
            // The text is first tried with its own unit, against the small length class for a
            // cross-section and then against the length class for a diameter.
            if (!value.IsEmpty())
            {
                isCrossection = Singleton<UnitClassHolder>.Instance.ResolveUnitAndValue(value, mapper, out valueholder, out unit);
                 if(!isCrossection)
                {
                    isDiameter = Singleton<UnitClassHolder>.Instance.ResolveUnitAndValue(value, mapper2, out valueholder, out unit);
                }
            }
            // For text without a resolvable unit, the stored unit text is appended and the class
            // is chosen by the settings. For example, "0.5" with unit "mm2" is tried as "0.5 mm2".
            // If that fails, the stored value is tried with the same unit.
            if(!isCrossection && !isDiameter) //if is still undetermined
            {
                if (value.IsEmpty() || !Singleton<UnitClassHolder>.Instance.ResolveUnitAndValue($"{value} {unitSettings.UnitFromCpm}",  unitSettings.IsCrosssection ? mapper : mapper2,  out valueholder,  out unit))
                {
                    if (unitSettings.ValueForCrosssection.IsNullOrEmpty() || !Singleton<UnitClassHolder>.Instance.ResolveUnitAndValue($"{unitSettings.ValueForCrosssection} {unitSettings.UnitFromCpm}", unitSettings.IsCrosssection ? mapper : mapper2, out valueholder, out unit))
                        return false;
                }
                // The dimension type then comes from the settings and not from the text, because
                // the appended unit decided how it was resolved.
                if (unitSettings.IsCrosssection)
                    isCrossection = true;
                else
                    isDiameter = true;
            }
            if (isDiameter)
            {
                diameter = valueholder;
                var mapedValue = QUADATO.Harness.Core.LibEntities.Wire.ConvertDiameterToCoreSize(valueholder.NumVal);
                var defCrossSectionUnit = Settings.GetUnits().GetDefaultUnit(mapper).UnitID;
                // The derived cross-section keeps the stored unit only when that unit is a
                // cross-section unit not listed in _nonSupportedUnits; otherwise it takes the
                // default unit of the small length class. StrVal is formatted in the current
                // culture.
                crossection = new ValueHolder(mapedValue, (UNIT)(unitSettings.IsCrosssection == true && !_nonSupportedUnits.Contains(unitSettings.UnitFromCpm)? unitSettings.UnitFromCpmMappedToHpdUnit : (int) defCrossSectionUnit));
                crossection.StrVal = mapper.ValueToUnit(mapedValue, crossection.UNIT, true).ToString(System.Globalization.CultureInfo.CurrentCulture);
                type = TypeOfWireDimension.Diameter;
                return true;
            }
            if (isCrossection)
            {
                crossection = valueholder;
                var mapedValue = QUADATO.Harness.Core.LibEntities.Wire.ConvertCoreSizeToDiameter(valueholder.NumVal);
                var defCrosssectionUnit = Settings.GetUnits().GetDefaultUnit(mapper2).UnitID;
                // The derived diameter uses the default length unit when the stored unit is a
                // cross-section unit or an unsupported one. Only a stored diameter unit such as
                // "mm" is kept.
                diameter = new ValueHolder(mapedValue, (UNIT)(unitSettings.IsCrosssection == true || _nonSupportedUnits.Contains(unitSettings.UnitFromCpm) ? (int)defCrosssectionUnit : unitSettings.UnitFromCpmMappedToHpdUnit));
                diameter.StrVal = mapper2.ValueToUnit(mapedValue, diameter.UNIT, true).ToString(System.Globalization.CultureInfo.CurrentCulture);
                type = TypeOfWireDimension.Crosssection;
                return true;
            }
            return true;
        }
    }
}
