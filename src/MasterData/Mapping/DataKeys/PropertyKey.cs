/*
 * Wraps one FLEX_PROPERTY as a DataKey. Two PropertyKeys are equal when their properties are ==,
 * and the hash comes from the property, so equal keys hash alike.
 */
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    public class PropertyKey : DataKey
    {
        private readonly FLEX_PROPERTY _property;

        public FLEX_PROPERTY FlexProperty => _property;

        public PropertyKey(FLEX_PROPERTY property)
        {
            _property = property;
        }

        public override bool Equals(DataKey dataKey)
        {
            if (!(dataKey is PropertyKey propertyKey))
                return false;

            return propertyKey._property == _property;
        }

        public override int GetHashCode()
        {
            return _property.GetHashCode();
        }
    }
}
