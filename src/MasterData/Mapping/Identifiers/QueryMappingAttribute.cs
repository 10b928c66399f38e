using System;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Identifiers
{
    /// <summary>
    /// Names the mapping a query builder belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class QueryMappingAttribute : Attribute
    {
        public QueryMappingAttribute(string mappingName)
        {
            MappingName = mappingName;
        }

        public string MappingName { get; }
    }
}
