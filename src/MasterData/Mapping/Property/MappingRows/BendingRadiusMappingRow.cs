/*
 * Converts between a stored bending radius and the part's minimum bending radius coefficient. Map
 * divides the radius by the outer diameter, both read from the source data. RevMap multiplies the
 * coefficient by the part's PC_DIAMETER and writes the radius back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Settings;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    public class BendingRadiusMappingRow : MappingRowBase
    {
        /// <summary>
        /// Length limit passed to ValueToStringWithoutRounding when RevMap formats the radius.
        /// </summary>
        private const int _dbStrLen = 40;
        private const FLEX_PROPERTY _destination = FLEX_PROPERTY.MIN_BENDING_RADIUS_COEFF;

        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            object valStr;
            // If the radius or the diameter key is missing, Map returns false, which halts the
            // whole mapping chain.
            if (!dataDict.TryGetValue(Cpm.Variant.BendingRadius, out valStr))
            {
                return false;
            }

            object outDiameter;
            if (!dataDict.TryGetValue(Cpm.Variant.OuterDiameter, out outDiameter))
            {
                return false;
            }

            ValueHolder vh;
            ValueHolder inVh;

            // The radius is parsed first as a per-unit-length value and otherwise as a length
            // converted to a plain double; either route leaves vh holding the number to divide.
            if (Convertors.StringToGeneralVH(valStr, Common.UNIT.METER, Common.UNIT_CLASS.PERUNITLENGTH, out vh)
                || Convertors.StringToGeneralVH(valStr, Common.UNIT.METER, Common.UNIT_CLASS.LENGTH, out inVh) &&
                Convertors.DoubleToVHDouble(inVh.GetValueInUnit(Common.UNIT_CLASS.LENGTH), out vh))
            {
                if (Convertors.StringToGeneralVH(outDiameter, Common.UNIT.METER, Common.UNIT_CLASS.LENGTH, out inVh))
                {
                    var dividor = inVh.GetValueInUnit(Common.UNIT_CLASS.LENGTH);
                    // An empty radius, an empty diameter or a diameter near zero gives an empty
                    // holder instead of a division.
                    if (vh.IsStrValEmpty() || inVh.IsStrValEmpty() || dividor.IsCloseToZero())
                    {
                        vh = new ValueHolder();
                    }
                    else
                    {
                        // Example: a radius of 0.02 and a diameter of 0.005 in the same length
                        // unit give 4. Only the string is rounded to ValidDigits; NumVal keeps
                        // full precision.
                        var num = vh.NumVal / dividor;
                        vh.SetUp(num, Math.Round(num, Settings.GetUnits().ValidDigits).ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    // An unparsable diameter also yields an empty coefficient, and Map still
                    // returns true.
                    vh = new ValueHolder();
                }

                part.Properties[_destination] = new QUADATO.Harness.Core.Props.Property(_destination, vh);
            }
            else
            {
                // Neither parse succeeded, so the property keeps vh as the failed conversion left
                // it and is tagged InvalidProperty; Map still returns true.
                part.Properties[_destination] = new QUADATO.Harness.Core.Props.Property(_destination, vh);
                ((Dictionary<string, object>)part.Properties[_destination].Tag).Add("InvalidProperty", true);
            }

            return true;
        }

        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            var minRadius = part.Properties[_destination];
            var outDiameter = part.Properties[FLEX_PROPERTY.PC_DIAMETER];

            // If either property is missing, RevMap stops with false.
            if (minRadius?.ValueHolder == null || outDiameter?.ValueHolder == null)
            {
                return false;
            }

            object val = null;
            // If either value is empty, null is written under the radius column.
            if (!minRadius.ValueHolder.IsStrValEmpty() && !outDiameter.ValueHolder.IsStrValEmpty())
            {
                // Example: a diameter of 5 mm times a coefficient of 4 gives 20 in the diameter's
                // unit. The product is narrowed to float before formatting.
                val = ConvertProp.ValueToStringWithoutRounding((float)(outDiameter.ValueHolder.NumVal * minRadius.ValueHolder.NumVal),
                    Common.UNIT_CLASS.LENGTH, outDiameter.ValueHolder.UNIT, _dbStrLen, true);
            }

            dataDict.Add(Cpm.Variant.BendingRadius, val);
            return true;
        }
    }
}
