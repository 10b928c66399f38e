/*
 * Maps one source column to one FLEX property through a pair of caller-supplied conversion
 * delegates, one for each direction.
 */
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
    public class SimpleMappingRow : SimpleMappingRowBase
    {
        /// <summary>
        /// Turns the raw column value into a value holder; a false result marks the value as
        /// invalid.
        /// </summary>
        protected readonly SimpleConvertor _convertor;
        protected readonly SimpleRevConvertor _revConvertor;

        public SimpleMappingRow(TableColumnKey source, FLEX_PROPERTY destination, SimpleConvertor convertor, SimpleRevConvertor revConvertor)
            : base(source, destination)
        {
            _convertor = convertor;
            _revConvertor = revConvertor;
        }

        /// <summary>
        /// Maps sql result row to a library part
        /// </summary>
        /// <param name="dataDict"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            if (!dataDict.TryGetValue(_source, out object value))
                return false;

            // A failed conversion still stores the property with whatever holder the convertor
            // produced, but tags it InvalidProperty so the failure stays visible on the part.
            var invalid = !_convertor(value, out var vh);
            part.Properties[_destination] = new QUADATO.Harness.Core.Props.Property(_destination, vh);
            if (invalid)
                part.Properties[_destination].Tag.Add("InvalidProperty", true);

            return true;
        }

        /// <summary>
        /// Maps library part row to a sql result
        /// </summary>
        /// <param name="part"></param>
        /// <param name="dataDict"></param>
        /// <returns></returns>
        public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            // Any missing step (no property, no value holder, or a failed reverse conversion)
            // returns false and leaves dataDict without the source key.
            var prop = part.Properties[_destination];
            if (prop == null)
                return false;

            var valueHolder = prop.ValueHolder;
            if (valueHolder == null)
                return false;

            if (!_revConvertor(valueHolder, out var value))
                return false;
            dataDict.Add(_source, value);

            return true;
        }
    }
}
