/*
 * Builds the list of part categories for the configured tree levels. GetCategoryValuesFromDB runs
 * one SQL query covering as many leading levels as have a category-tree query builder, and reports
 * that count through takenLevels. UpdateCategoryType corrects the category type in the returned
 * rows in memory, and ComposeCategoriesFromDB turns those rows into a tree of categories. When
 * some levels could not be served by SQL, GetCategories loads the parts under each deepest
 * category and builds the remaining levels in memory. CategoryTreeLevels is the shared input, and
 * takenLevels must come from the query before either composing step runs.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.QueryBuilders;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
    /// <summary>
    /// 
    /// </summary>
    /// <seealso cref="QUADATO.Harness.StdProviders.MasterData.Processors.MasterDataSpecializedProcessor" />
    internal class MasterDataCategories : MasterDataSpecializedProcessor
    {
        public MasterDataCategories(CategoryViewSettings catTreeLevels, MasterDataProcessorContainer processors, Connection connection) : base(processors, connection)
        {
            CategoryTreeLevels = catTreeLevels;
        }
        public CategoryViewSettings CategoryTreeLevels { get; set; }


        /// <summary>
        /// Gets the categories.
        /// </summary>
        /// <returns>IEnumerable&lt;CategoryDynamic&gt;.</returns>
        public IEnumerable<CategoryDynamic> GetCategories()
        {
            // Pairs each level with its query builder; the `as` cast yields null when the builder
            // is not an ICategoryTreeBuilder, and GetCategoryValuesFromDB stops at the first such
            // level.
            var dictPropQueryBuilder = CategoryTreeLevels.TreeLevels.Select(lvl => Tuple.Create(lvl, Singleton<QueryBuilderProvider>.Instance.
               GetQueryBuilder(lvl) as ICategoryTreeBuilder))
               .ToDictionary();

            int takenLevels;
            var levels = CategoryTreeLevels.TreeLevels.ToArray();
            // With four levels where the third has no usable builder, takenLevels comes back as 2
            // and only the first two levels are read from the database.
            var categoryValues = GetCategoryValuesFromDB(dictPropQueryBuilder, levels, out takenLevels);

            // Must run before composing, so ComposeCategoriesFromDB works on the corrected rows.
            UpdateCategoryType(categoryValues);

            var categoryList = ComposeCategoriesFromDB(dictPropQueryBuilder, levels,takenLevels, categoryValues).ToList();

            // Every level was served by SQL, so the in-memory step is not needed.
            if (takenLevels >= levels.Length)
                return categoryList;

            //recalculate from DB
            var tree = new Tree<string, CategoryDynamic>();
            // Keys each category by its TreeLevels path, so the leaves are the deepest categories
            // produced by the database step.
            categoryList.ForEach(c => tree.Add(c.TreeLevels, c));
            var leafs = tree.GetLeafs().ToArray();
            if (leafs.IsNullOrEmpty())
            {
                // With no categories from the database (for example when takenLevels is 0), one
                // empty-named category is used as the only starting point, so the in-memory step
                // still runs once.
                leafs = new CategoryDynamic[] { new CategoryDynamic(string.Empty, null) };
            }
            // With four levels and takenLevels 2, levels three and four remain to be built from
            // part data.
            var unusedLevels = levels.Skip(takenLevels).ToArray();
            var qa = base.GetAssistant();
            foreach (var catitem in leafs)
            {
                // Loads the parts matched by this leaf's query and builds the unused levels
                // beneath that leaf; Distinct drops repeated categories within one leaf.
                var allQueryResults = qa.GetParts(catitem.PartQuery).ToList();
                categoryList.AddRange(Categories.GetCategoryTree(allQueryResults, unusedLevels, catitem).Distinct());
            }
            return categoryList;
        }
        /// <summary>
        /// Gets the category values from database.
        /// </summary>
        /// <param name="propMapping">The property mapping.</param>
        /// <param name="levels">The levels.</param>
        /// <param name="takenLevels">The taken levels.</param>
        /// <returns>List&lt;SqlData&gt;.</returns>
        private List<SqlData> GetCategoryValuesFromDB(Dictionary<PropDef, ICategoryTreeBuilder> propMapping, PropDef[] levels, out int takenLevels)
        {
            Join joins = null;

            LinkedList<object> colsLevels = new LinkedList<object>();
            // The out parameter is the loop counter, so after a break it holds the index of the
            // first unresolvable level, and after a full loop it equals levels.Length.
            for (takenLevels = 0; takenLevels < levels.Length; takenLevels++)          //loop through the levels, build joins that map the tree levels and check 
            {                                                                          //how many levels can be taken from the DB
                ICategoryTreeBuilder builder;
                if (!propMapping.TryGetValue(levels[takenLevels], out builder) || builder == null)
                    break;
                Join currJoins;
                IEnumerable<object> cols;
                if (!builder.GetCategoryTreeSelectStatement(levels[takenLevels], out cols, out currJoins))
                    break;
                // Joins accumulate through the + operator, starting from null.
                joins += currJoins;
                foreach (var c in cols)
                    colsLevels.AddLast(c);

            }
            List<SqlData> categoryValues;
            using (var transaction = BeginTransaction())
            {
                var q = MasterDataSqlHelper.SelectCpmParts();
                // If no level resolved, the default column set of the query is kept.
                if (!colsLevels.IsNullOrEmpty())
                {
                    q.Columns = colsLevels;
                }
                q.Join += joins;
                // DISTINCT returns each combination of level values once, not once per part.
                q.Distinct = true;
                categoryValues = q.GetRows(transaction);
                transaction.Commit();
            }
            return categoryValues;
        }

        /// <summary>
        /// CategoryType in DB can be different from correct value.
        /// </summary>
        /// <param name="rows"></param>
        private void UpdateCategoryType(List<SqlData> rows)
        {
            foreach (var row in rows)
            {
                // Rows with no mapped category type are left as they are.
                if (row[TableList.HpdCpm.Mapping.CategoryType] is DBNull)
                    continue;
                var hpdProductGroup = (short)row[TableList.HpdCpm.Mapping.ProductGroup];
                var hpdProductSubGroup = (short)row[TableList.HpdCpm.Mapping.ProductSubGroup];
                var hpdProductTopGroup = (short)row[TableList.HpdCpm.Mapping.ProductTopGroup];
                var cpmProductGroup = (short)row[TableList.Cpm.Part.ProductGroup];
                var cpmProductSubGroup = (short)row[TableList.Cpm.Part.ProductSubGroup];
                var cpmProductTopGroup = (short)row[TableList.Cpm.Part.ProductTopGroup];

                // When the mapping's three product groups all match the part's, the stored type is
                // kept.
                if (hpdProductGroup == cpmProductGroup &&
                    hpdProductSubGroup == cpmProductSubGroup &&
                    hpdProductTopGroup == cpmProductTopGroup)
                    continue;
                var hpdCategoryType = (int)row[TableList.HpdCpm.Mapping.CategoryType];
                // Values outside the CategoryType enum are not corrected.
                if (!Enum.IsDefined(typeof(CategoryType), hpdCategoryType))
                    continue;

                var processorSimplePart = MasterDataPartType.FromSqlRecordCpmTable(row);

                // Takes the type of the first mapping for this part type; with no mapping,
                // FirstOrDefault gives the enum's zero value.
                var correctCategoryType =
                    MasterDataMappingList.Instance.Mappings.GetByPartType(processorSimplePart)
                    .Select(mi => mi.CategoryType)
                    .FirstOrDefault();
                // Only the in-memory row changes; nothing is written back to the database.
                if (hpdCategoryType != (int)correctCategoryType)
                    row[TableList.HpdCpm.Mapping.CategoryType] = (int)correctCategoryType;
            }
        }

        /// <summary>
        /// Composes the categories from database.
        /// </summary>
        /// <param name="propMapping">The property mapping.</param>
        /// <param name="levels">The levels.</param>
        /// <param name="pIndex">The p index.</param>
        /// <param name="rows">The rows.</param>
        /// <returns>IEnumerable&lt;CategoryDynamic&gt;.</returns>
        private static IEnumerable<CategoryDynamic> ComposeCategoriesFromDB(Dictionary<PropDef, ICategoryTreeBuilder> propMapping, PropDef[] levels, int pIndex, List<SqlData> rows)
        {
            var root = new CategoryDynamicTreeItem(null, null, null);
            foreach (var row in rows)
            {
                var partNode = root;
                // Only the first pIndex levels are handled here, which are the levels the SQL
                // query covered.
                for (int i = 0; i < pIndex; i++)
                {
                    CategoryDynamicTreeItem chCatItem;
                    Property catProp = null;
                    PropDef currLevel = levels[i];

                    MasterDataSqlHelper.CheckForVariants(rows, row);

                    ICategoryTreeBuilder builder;
                    if (propMapping.TryGetValue(currLevel, out builder))
                        catProp = builder.GetCategoryTreeValue(currLevel, row);

                    // A missing value skips only this level, so the next level's node hangs under
                    // the same parent.
                    if (catProp == null)
                        continue;

                    var catName = Categories.GetCategoryName(catProp);
                    chCatItem = new CategoryDynamicTreeItem(null, catName, catProp);
                    // Reuses a sibling with equal data, so rows that share a path share nodes;
                    // otherwise it creates a new child of partNode and descends into it.
                    partNode = partNode.Children.Where(ch => ch.DataEquals(chCatItem)).OfType<CategoryDynamicTreeItem>().FirstOrDefault() ?? new CategoryDynamicTreeItem(partNode, catName, catProp);
                }
            }
            // Prunes the built tree, then flattens it into the category list.
            root.PruneChildren();
            return root.GetCategoryTree();
        }
    }
}
