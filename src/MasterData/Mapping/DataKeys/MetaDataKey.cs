/*
 * Wraps a MetaKey as a DataKey. It is equal only to another MetaDataKey whose key compares equal
 * with ==, and it hashes through that key.
 */
namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    public class MetaDataKey : DataKey
    {
        private readonly MetaKey _key;

        public MetaDataKey(MetaKey key)
        {
            _key = key;
        }

        public override bool Equals(DataKey dataKey)
        {
            if (!(dataKey is MetaDataKey metaDataKey))
                return false;

            return _key == metaDataKey._key;
        }

        public override int GetHashCode()
        {
            return _key.GetHashCode();
        }
    }
}
