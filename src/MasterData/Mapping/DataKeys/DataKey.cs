/*
 * Abstract base for mapping keys; each subclass must define its own value equality and hashing.
 */
using System;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    public abstract class DataKey : IEquatable<DataKey>
    {
        public abstract override int GetHashCode();

        public abstract bool Equals(DataKey dataKey);
    }
}
