using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.ClauseExpressers;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.SQL.QueryBuilders
{
    /// <summary>
    /// Base for builders of one system property compared with one column, reached through the
    /// join the subclass gives (none by default).
    /// </summary>
    internal abstract class CommonQueryBuilderBase : SqlServerQueryBuilderBase
    {
        protected abstract FLEX_PROPERTY SystemProperty { get; }

        protected abstract TableColumnKey ComparingColumn { get; }

        protected virtual Join GetJoinExpression() => null;

        public override bool IsPropdefImplemented(PropDef propDef)
            => propDef == SystemProperty;

        /// <summary>
        /// Declines accessory lists, other properties and comparisons that have no SQL form, so
        /// the caller filters those clauses itself.
        /// </summary>
        public override bool GetWhereExpression(Clause clause, QueryType type, out SqlExpr whereExpr, out Join joinExpr)
        {
            joinExpr = null;
            whereExpr = type == QueryType.AccessoryList || !IsClauseForSystemProp(clause, SystemProperty)
                ? null
                : ClauseSqlExpresserFactory.ToSqlExpression(clause, ComparingColumn);

            if ((object)whereExpr == null)
                return false;

            joinExpr = GetJoinExpression();
            return true;
        }
    }

    /// <summary>
    /// Base for builders comparing a column of the category table, joined on part.category.
    /// </summary>
    internal abstract class CategoryQueryBuilderBase : CommonQueryBuilderBase
    {
        protected override Join GetJoinExpression()
            => new Join(Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category);
    }

    /// <summary>
    /// Takes clauses on FLEX_PROPERTY.CategoryName and compares them with the category path.
    /// </summary>
    internal class CategoryQueryBuilder : CategoryQueryBuilderBase
    {
        protected override FLEX_PROPERTY SystemProperty => FLEX_PROPERTY.CategoryName;

        protected override TableColumnKey ComparingColumn => Hpd.Category.Path;
    }

    /// <summary>
    /// Takes clauses on FLEX_PROPERTY.Manufacturer: the company of the part's manufacturer part
    /// names (partname.type 3, as the XML library reads them).
    /// </summary>
    internal class ManufacturerQueryBuilder : PartNamesQueryBuilderBase
    {
        private const int ManufacturerPartNameType = 3;

        protected override FLEX_PROPERTY SystemProperty => FLEX_PROPERTY.Manufacturer;

        protected override TableColumnKey ComparingColumn => Hpd.Manufacturer.Name;

        protected override Join GetJoinExpression()
            => new Join(Hpd.PartName.TableName, Hpd.PartName.IdPart == Hpd.Part.Id & Hpd.PartName.Type == ManufacturerPartNameType)
                .JoinTo(Hpd.Manufacturer.TableName, Hpd.PartName.IdMan, Hpd.Manufacturer.Id);
    }
}
