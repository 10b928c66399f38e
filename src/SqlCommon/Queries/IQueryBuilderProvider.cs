using QUADATO.Harness.StdProviders.Providers.ProviderSetup;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders.SqlCommon.Queries
{
    /// <summary>
    /// Interface for <see cref="QueryBuilderBase"/>.
    /// </summary>
    internal interface IQueryBuilderProvider
    {
        /// <summary>
        /// Gets the query builder.
        /// </summary>
        /// <param name="propDef">The property definition.</param>
        /// <param name="cattype">The cattype, if needed.</param>
        /// <returns>
        /// A new <see cref="QueryBuilderBase"/>.
        /// </returns>
        QueryBuilderBase GetQueryBuilder(PropDef propDef, CategoryType cattype = default);
    }
}

// Imported above; declared here so that the import resolves.
namespace QUADATO.Harness.StdProviders.Providers.ProviderSetup { }
