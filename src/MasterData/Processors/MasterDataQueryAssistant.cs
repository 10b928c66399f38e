/*
 * Runs master-data part queries and part freshness checks. GetParts splits a part query expression
 * into SQL and runs the part query and an uncategorised-variant query in one transaction. It
 * merges the resolved variant rows into the results, turns each row into a GenericPart through the
 * part processor's row cache, adds accessory lists when asked for, then filters by category and
 * flags parts that share a name. UpToDate and UpdatePartDates compare and write a part's Cpm and
 * Hpd dates and version.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Comparers;
using QUADATO.Harness.StdProviders.MasterData.QueryBuilders;
using QUADATO.Harness.StdProviders.SqlCommon.Queries;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Exceptions;
using QUADATO.Harness.Core.Utils;
#pragma warning disable 1591 // undocumented XML

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
#pragma warning disable 1591 // undocumented XML
/// Mid-level object that can do certain queries.
internal class MasterDataQueryAssistant : MasterDataSpecializedProcessor
{
	#region Constants
	
	private readonly ExpressionDecomposer _expressionDecomposer;
	/// <summary>
	/// Static shortcuts to the shared TableList tables, used to build column lists and filters.
	/// </summary>
	private static Cpm Cpm => TableList.Cpm;
	private static Hpd Hpd => TableList.HpdCpm;

	#endregion

	public MasterDataQueryAssistant(MasterDataProcessorContainer processors, Connection connection)
		: base(processors, connection)
	{
		// The decomposer turns a PartQueryExpression into SQL through the singleton
		// QueryBuilderProvider.
		_expressionDecomposer = new ExpressionDecomposer(Singleton<QueryBuilderProvider>.Instance);
	}

	public IEnumerable<GenericPart> GetParts(PartQueryExpression expression)
	{
		RedPillMod.Assert(expression.IsValid(), "john.doe", "Part Query Expresion seems to be invalid !");
		expression = expression.WithFilteredCategories();
		var select = MasterDataSqlHelper.SelectCpmPartsWithHpd();
		select.Columns = new[] { Cpm.Part.AllColumns, Cpm.Variant.AllColumns, Hpd.Part.AllColumns, Hpd.Mapping.AllColumns };
		// SplitExpression adds to select by ref; its return value is kept for the category
		// filtering at the end.
		var decomposedExpressions = _expressionDecomposer.SplitExpression(expression, QueryType.Part, ref select);

		if (decomposedExpressions is null)
		{
			RedPillMod.ShowMessage("jane.doe", "SQL Query is null! Unexpected state.");
			return new List<GenericPart>(0);
		}

		// The second query takes only rows with no Hpd category mapping and uses the same columns
		// as the main query.
		var variantSelect = MasterDataSqlHelper.SelectCpmPartsWithHpd(Hpd.Mapping.CategoryType.IsNull());
		variantSelect.Columns = select.Columns;
		List<SqlData> variantRows;
		List<SqlData> allRows;
		List<GenericPart> returnParts;
		using (var transaction = BeginTransaction())
		{
			allRows = select.GetRows(transaction);
			var bidCodes = allRows.Select(p => p[Cpm.Part.Id].ToString()).ToArray();
			// If the main query found no rows, the IN filter is not added, so the variant query is
			// not narrowed by part id.
			if (bidCodes.IsNotNullOrEmpty())
			{
				variantSelect.Where = variantSelect.Where & SqlExpr.In(Cpm.Part.Id, (object[])bidCodes);
			}
			variantRows = variantSelect.GetRows(transaction);
			transaction.Commit();
		}
		var newVariants = GetNewVariants(variantRows, allRows);

		var variantComparer = new SqlDataPartVariantComparer();
		// A new variant row replaces any main row the comparer counts as equal, so the same part
		// is not loaded twice.
		allRows.RemoveAll(row => newVariants.Contains(row, variantComparer));
		allRows = allRows.Concat(newVariants).ToList();
		returnParts = new List<GenericPart>(allRows.Count);

		// The row cache is filled only when there are rows, and it is cleared only after parts and
		// accessory lists are built.
		if (allRows.Any())
		{
			_processors.PartProcessor.SetDbRowCache(allRows);
		}
		foreach (var row in allRows)
		{
			LoadPartFromDb(row, returnParts);
		}
		if (expression.ContainsCategory(CategoryType.AccessoryList))
		{
			var expressionResult = new Select();
			// Accessory lists are added only if the expression splits into an accessory-list
			// query.
			if(_expressionDecomposer.SplitExpression(expression, QueryType.AccessoryList, ref expressionResult) != null)
			returnParts = returnParts.Concat(_processors.AccessoryProcessor.GetAllAccessoryLists(false, expressionResult)).ToList();
		}
		_processors.PartProcessor.ClearDbRowCache();
		var categorisedParts = Categories.FilterParts(returnParts, decomposedExpressions).ToList();

		// Parts that share a Name are all marked as variants, e.g. two parts named X both get
		// IsVariant set, but a part with a unique name is left unchanged.
		categorisedParts.GroupBy(part => part.Name)
			.ForEach(group => { if (group.Count() > 1) { group.ForEach(part => part.IsVariant = true); } });
		return categorisedParts;
	}

	#region Get parts helper methods

	/// <summary>
	/// Of the uncategorised rows, returns only those that CheckForVariants left with a non-null
	/// category type after matching them against categoryRows.
	/// </summary>
	private List<SqlData> GetNewVariants(List<SqlData> allRows, List<SqlData> categoryRows)
	{
		var rows = allRows
			.Where(row => row[Hpd.Mapping.CategoryType] is System.DBNull)
			.ToList();
		foreach (var row in rows)
		{
			MasterDataSqlHelper.CheckForVariants(categoryRows, row);
		}
		return rows.Where(row => !(row[Hpd.Mapping.CategoryType] is System.DBNull)).ToList();
	}

	/// <summary>
	/// Bumps the build version and stores it together with the check date in one committed
	/// transaction.
	/// </summary>
	public void UpdatePartDates(GenericPart part, DateTime checkDate)
	{
		using (var transaction = BeginTransaction())
		{
			part.Version = Utils.IncrementBuildVersion(part.Version);
			var whereClause = _processors.PartProcessor.Hpd.Part.Guid == part.ID;
			_processors.PartProcessor.SaveTableColumn(transaction, whereClause, _processors.PartProcessor.Hpd.Part.Version, part.Version);
			_processors.PartProcessor.SaveTableColumn(transaction, whereClause, _processors.PartProcessor.Hpd.Part.LastCheckedModifiedDate, checkDate);
			transaction.Commit();
			Log.Write($"The part {part.Name} has been modified by P8, increasing version to {part.Version} " +
			          $"and changing modified date to {checkDate}");
		}
	}

	/// <summary>
	/// Reads the Cpm last-change date by GroupId and the Hpd checked date by ID, then leaves the
	/// comparison to UpToDateCheck.
	/// </summary>
	public bool UpToDate(GenericPart part, ref DateTime checkedDate)
	{
		object lastChangeDateP8Obj;
		object lastChangedModifiedDateHpdObj;
		using (var transaction = BeginTransaction())
		{
			var whereClauseCpm = _processors.PartProcessor.Cpm.Part.Id == part.GroupId;

			lastChangeDateP8Obj = _processors.PartProcessor.GetTableColumn(transaction, whereClauseCpm, _processors.PartProcessor.Cpm.Part.LastChangeDate);
			var whereClauseHpd = _processors.PartProcessor.Hpd.Part.Guid == part.ID;
			lastChangedModifiedDateHpdObj = _processors.PartProcessor.GetTableColumn(transaction, whereClauseHpd, _processors.PartProcessor.Hpd.Part.LastCheckedModifiedDate);
			// A null result (not DBNull) means the part has no Hpd record, so the call throws
			// instead of comparing dates.
			if (lastChangedModifiedDateHpdObj == null)
			{
				throw new PartNotFoundException("Part " + part.Name + " was not found in Hpd database");
			}
		}

		return UpToDateCheck(lastChangedModifiedDateHpdObj, lastChangeDateP8Obj, ref checkedDate);
	}

	#endregion

	private void LoadPartFromDb(SqlData row, List<GenericPart> partsFromSql)
	{
		var part = GetPart(row);
		if (part != null)
			partsFromSql.Add(part);
	}
	
	/// <summary>
	/// If there is no P8 date, the part counts as current. If there is no Hpd date, or the P8 date
	/// is later, checkedDate is set to the P8 date and false is returned. Equal dates count as
	/// current.
	/// </summary>
	private bool UpToDateCheck(object lastChangedModifiedDateHpdObj, object lastChangeDateP8Obj, ref DateTime checkedDate)
	{
		if ((lastChangeDateP8Obj is System.DBNull) || lastChangeDateP8Obj == null)
		{
			return true;
		}

		if ((lastChangedModifiedDateHpdObj is System.DBNull) || lastChangedModifiedDateHpdObj == null)
		{
			checkedDate = (DateTime)lastChangeDateP8Obj;
			return false;
		}

		if ((DateTime)lastChangeDateP8Obj > (DateTime)lastChangedModifiedDateHpdObj)
		{
			checkedDate = (DateTime)lastChangeDateP8Obj;
			return false;
		}

		return true;
	}
}
}
