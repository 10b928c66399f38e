/*
 * Builds the purchasing rows: manufacturer, names and order numbers, packaging quantity, an
 * optional weight row and a purchase price whose target property depends on whether the part is
 * counted in units.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.StdProviders.Constants;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{ 
    public class ManufacturingMapping : CommonMapping
    {
        public ManufacturingMapping()
        {
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.MANUFACTURER));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.CUSTOM_MANUFACTURER_NAME));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ORDER_NUMBERX));
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.ORDER_NUMBER));
            // The two convertors translate between a double and a value holder, one for each
            // direction.
            _mappingRows.Add(new SimpleMappingRow(Cpm.Part.PackagingQuantity, FLEX_PROPERTY.PACKAGING_UNIT, Convertors.DoubleToVHDouble, Convertors.VHDoubleToDouble));
            // This hook is empty here and subclasses add a weight row by overriding it; the
            // override runs inside this constructor, before any derived constructor body.
            MapWeight();
            // IsCountableInUnits is virtual, so a derived override already applies here: true
            // selects PRICE_PER_UNIT and false selects PRICE.
            var price = IsCountableInUnits ? FLEX_PROPERTY.PRICE_PER_UNIT : FLEX_PROPERTY.PRICE;
            _mappingRows.Add(new PurchaseMappingRow(Cpm.Part.PurchasePrice1, price));
        }

        protected override void MapPartname()
        {
            _mappingRows.Add(new PartnameMappingRow(true));
        }

        protected virtual void MapWeight()
        {
        }

        protected virtual bool IsCountableInUnits
        {
            get { return false; }
        }
    }
}
