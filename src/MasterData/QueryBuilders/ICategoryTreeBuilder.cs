using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System.Collections.Generic;

namespace QUADATO.Harness.StdProviders.MasterData.QueryBuilders
{
    /// <summary>
    /// Interface for SQL statement builder of category tree based <see cref="PropDef"/>'s and the extration of their values.
    /// </summary>
    internal interface ICategoryTreeBuilder
    {
        /// <summary>
        /// Gets the category tree select statement.
        /// </summary>
        /// <param name="propDef">The property definition.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="joinExpr">The join expression.</param>
        /// <returns>True if the statement was built.</returns>
        bool GetCategoryTreeSelectStatement(PropDef propDef, out IEnumerable<object> columns,
                                            out Join joinExpr);

        /// <summary>
        /// Gets the category tree value.
        /// </summary>
        /// <param name="propDef">The property definition.</param>
        /// <param name="row">The data row.</param>
        /// <returns>The <see cref="Property"/> or null.</returns>
        Property GetCategoryTreeValue(PropDef propDef, SqlData row);
    }
}
