/*
 * Builds Select query objects over CPM tables (parts, variants, accessory lists, function
 * templates, free properties, attributes) and HPD tables (mappings, links, property values, part
 * names, parts), and turns mapping rows back into records. Most builders take an optional where
 * filter, row limit and column list and return the Select without running it. GetHpdPartId and
 * GetHpdCategoryType are the exceptions: they run a one-row query inside the caller's transaction.
 * ComposeWhereExpression turns a set of MasterDataPartType values into a filter for the part
 * queries. MasterDataPartType holds four classification values read from CPM part rows or HPD
 * mapping rows and compares them by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData
{
	/// <summary>
	/// Helper calls for extraction SQL structures
	/// </summary>
	internal static class MasterDataSqlHelper
	{
		#region - Initialization -

		/// <summary>
		/// Shorthand for TableList.Cpm, so the builders below can write Cpm.Part, Cpm.Variant and
		/// so on.
		/// </summary>
		private static Cpm Cpm
		{
			get
			{
				return TableList.Cpm;
			}
		}

		/// <summary>
		/// Note that Hpd resolves to TableList.HpdCpm, which holds the HPD tables plus the
		/// HPD-to-CPM mapping tables.
		/// </summary>
		private static Hpd Hpd
		{
			get
			{
				return TableList.HpdCpm;
			}
		}
		#endregion

		#region - Helper methods -

		public static Select SelectCpmParts(SqlExpr where = null, int? limit = null, params object[] columns)
		{
			// Part rows are joined to their variants by Part.Id equal to Variant.Id. A null limit
			// is passed on as Top = 0.
			var cmd = new Select(columns)
			{
				From = Cpm.Part.TableName,
				Join = new Join(Cpm.Variant.TableName, Cpm.Part.Id, Cpm.Variant.Id),
				Top = limit ?? 0,
				Where = where
			};
			return cmd;
		}

		public static Select SelectCpmPartsWithHpd(SqlExpr where = null, int? limit = null, params object[] columns)
		{
			// The mapping join needs two keys: the CPM part id and the variant id must both match.
			// The mapping and HPD part joins are left joins, so CPM parts with no HPD mapping
			// still appear with null HPD columns.
			var join = new Join(Cpm.Variant.TableName, Cpm.Part.Id, Cpm.Variant.Id)

				.JoinTo(new Join(Hpd.Mapping.TableName, Hpd.Mapping.CpmPartId == Cpm.Part.Id & Hpd.Mapping.CpmVariantId == Cpm.Variant.VariantId, JoinType.Left))
				.JoinTo(new Join(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid, JoinType.Left));

			var cmd = new Select(columns)
			{
				From = Cpm.Part.TableName,
				Join = join,
				Top = limit ?? 0,
				Where = where
			};
			return cmd;
		}

		public static Select SelectCpmPartsAlsoWithoutHpd()
		{
			// Same join chain as SelectCpmPartsWithHpd, but with a fixed column list and no filter
			// or limit. Mapping.CategoryType is selected so CheckForVariants can fill it in for
			// unmapped rows.
			var join = new Join(Cpm.Variant.TableName, Cpm.Variant.Id, Cpm.Part.Id)
				.JoinTo(new Join(Hpd.Mapping.TableName, Hpd.Mapping.CpmPartId == Cpm.Part.Id & Hpd.Mapping.CpmVariantId == Cpm.Variant.VariantId, JoinType.Left))
				.JoinTo(new Join(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid, JoinType.Left));

			var cmd = new Select(Cpm.Part.PartNumber, Cpm.Variant.VariantId, Hpd.Part.Guid, Hpd.Part.Version, Hpd.Mapping.CategoryType)
			{
				From = Cpm.Part.TableName,
				Join = join
			};
			return cmd;
		}

		public static Select SelectAccessoryListsWithHpd(SqlExpr where = null, int? limit = null, params object[] columns)
		{
			// Both joins are left joins, so accessory lists without an HPD mapping or linked HPD
			// part are kept.
			var join = new Join(Hpd.MappingAccessoryList.TableName, Hpd.MappingAccessoryList.CpmAccessoryListId, Cpm.AccessoryList.Id, JoinType.Left)
				.JoinTo(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.MappingAccessoryList.Guid, JoinType.Left);

			var cmd = new Select(columns)
			{
				From = Cpm.AccessoryList.TableName,
				Join = join,
				Top = limit ?? 0,
				Where = where
			};
			return cmd;
		}

		public static Select SelectAccessoryListsWithCpm(SqlExpr where = null, int? limit = null, params object[] columns)
		{
			var cmd = new Select(columns)
			{
				From = Cpm.AccessoryList.TableName,
				Top = limit ?? 0,
				Where = where,
			};
			return cmd;
		}

		public static SqlExpr ComposeWhereExpression(IEnumerable<MasterDataPartType> partTypes)
		{
			SqlExpr queryExpr = null;

			foreach (var item in partTypes)
			{
				// Each part type adds one AND of four equality tests, and these are ORed together.
				// For two types A and B the result is (top=A.top & group=A.group & sub=A.sub &
				// class=A.class) | (same for B).
				var expr = Cpm.Part.ProductTopGroup == (int)item.ProductTopGroup &
					Cpm.Part.ProductGroup == (int)item.ProductGroup &
					Cpm.Part.ProductSubGroup == (int)item.ProductSubGroup &
					Cpm.Part.Class == (int)item.ProductClass;
				queryExpr |= expr;
			}
			// When partTypes is empty, no expression is built and null is returned.
			return queryExpr;
		}

		public static MappingInfoRecord GetMappingInfoRecord(SqlData row)
		{
			// A null row or a row with no fields yields null instead of a record.
			if (row == null)
				return null;

			if (row.FieldCount == 0)
				return null;

			// category type

			var hpdPartType = MasterDataPartType.FromSqlRecordHpdMappingTable(row);
			// A missing or uncastable category value becomes 0 through GetValueOrDefault.
			var categoryType = (CategoryType)SqlHelper.SafeCastValue<int>(row[Hpd.Mapping.CategoryType]).GetValueOrDefault();

			var res = CreateMappingInfoRecord(row, hpdPartType, categoryType);
			return res;
		}

		private static MappingInfoRecord CreateMappingInfoRecord(SqlData row, MasterDataPartType partType, CategoryType categoryType)
		{
			// These are direct casts, so the mapping row must hold the GUID as a string and
			// CpmPartId as an int. A DBNull or other type throws, and a malformed GUID string
			// makes the Guid constructor throw.
			var res = new MappingInfoRecord
			{
				Guid = new Guid((string)row[Hpd.Mapping.Guid]),
				CpmPartId = (int)row[Hpd.Mapping.CpmPartId],
				CpmVariantId = (string)row[Hpd.Mapping.CpmVariantId],
				PartType = partType,
				CategoryType = categoryType
			};
			return res;
		}

		public static Select SelectMappingInfoRecords(SqlExpr where = null, int? limit = null)
		{
			var cmd = new Select
			{
				Top = limit ?? 0,
				From = Hpd.Mapping.TableName,
				Where = where
			};
			return cmd;
		}

		public static Select SelectProperties(SqlExpr where = null)
		{
			var cmd = new Select(Hpd.Propval.IdPart, Hpd.Propval.IdProp, Hpd.Propval.NumVal0, Hpd.Propval.NumVal1, Hpd.Propval.StrVal, Hpd.Propval.Unit, Hpd.Propval.VarType)
			{
				From = Hpd.Propval.TableName,
				Where = where
			};
			return cmd;
		}

		public static Select SelectFunctionTemplates(SqlExpr where = null)
		{
			var cmd = new Select(
				Cpm.FunctionTemplate.Id,
				Cpm.FunctionTemplate.Position,
				Cpm.FunctionTemplate.VariantId,
				Cpm.FunctionTemplate.ConnectionDesignation,
				Cpm.FunctionTemplate.FunctionDefCategory,
				Cpm.FunctionTemplate.FunctionDefId,
				Cpm.FunctionTemplate.FunctionDefGroup,
				Cpm.FunctionTemplate.FunctionDefCharacteristic,
				Cpm.FunctionTemplate.Idx1,
				Cpm.FunctionTemplate.TerminalNumber,
				Cpm.FunctionTemplate.HpdLink)
			{
				From = Cpm.FunctionTemplate.TableName,
				Where = where
			};
			return cmd;
		}

		public static Select SelectPartNames(SqlExpr where = null)
		{
			var job = new Select(Cpm.Address.ShortName, Hpd.PartName.Name, Hpd.PartName.Type, Hpd.PartName.Main, Hpd.PartName.IdPart)
			{
				From = Hpd.PartName.TableName,
				Join = new Join(Cpm.Address.TableName, Hpd.PartName.IdMan, Cpm.Address.Id),
				Where = where
			};
			return job;
		}

		public static Select SelectHpdLinks(SqlExpr where = null)
		{
			var cmd = SelectHpdLinksHpdData(where);
			// The join chain set by SelectHpdLinksHpdData is replaced here. Links are matched to
			// CPM parts by part name and part number, then to mappings by part id and link
			// variant, then to HPD parts by GUID.
			cmd.Join = new Join(Cpm.Part.TableName, Hpd.Link.PartName, Cpm.Part.PartNumber)

				.JoinTo(Hpd.Mapping.TableName, Hpd.Mapping.CpmPartId == Cpm.Part.Id & Hpd.Mapping.CpmVariantId == Hpd.Link.Variant)
				.JoinTo(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid);

			return cmd;
		}

		public static Select SelectHpdLinksHpdData(SqlExpr where = null)
		{
			// Only links with Category 1 are selected; any caller filter is ANDed onto this
			// condition.
			SqlExpr filter = Hpd.Link.Category == 1;
			// The cast to object forces a plain reference null check. SqlExpr overloads == to
			// build SQL expressions, as the line above shows.
			if ((object)where != null)
				filter &= where;

			var job = new Select
			{
				From = Hpd.Link.TableName,
				Where = filter
			};
			return job;
		}

		public static Select SelectCpmLinks(SqlExpr where = null)
		{
			var job = new Select()
			{
				From = Cpm.AccessoryPosition.TableName,
				Where = where
			};
			return job;
		}

		public static Select SelectGetFreeProperties(SqlExpr where = null)
		{
			var job = new Select(Cpm.FreeProperty.Id, Cpm.FreeProperty.Position, Cpm.FreeProperty.Description, Cpm.FreeProperty.Unit, Cpm.FreeProperty.Value)
			{
				From = Cpm.FreeProperty.TableName,
				Where = where
			};
			return job;
		}

		/// <summary>
		/// Selects tags: returns all distinct tags (id, value) in CPM database
		/// </summary>
		/// <param name="cpmPartId">Optional parameter to search by CPM iD.</param>
		/// <returns>The a <see cref="Select"/> object.</returns>
		public static Select SelectGetTags(int? cpmPartId = null)
		{
			// Distinct plus the non-null Value condition yields each (value, id) pair once.
			var job = new Select(
				Cpm.Attribute.Value,
				Cpm.Attribute.Id)
			{
				From = Cpm.Attribute.TableName,
				Where = SqlExpr.IsNotNull(Cpm.Attribute.Value),
				Distinct = true
			};

			// With a part id, the id test is ANDed onto the non-null condition; without one, tags
			// for all ids are returned.
			if (cpmPartId.HasValue)
				job.Where &= Cpm.Attribute.Id == cpmPartId.Value;
			return job;
		}

		/// <summary>
		/// Checks for variants.
		/// </summary>
		/// <param name="rows">The rows.</param>
		/// <param name="currentRow">The current row.</param>
		public static void CheckForVariants(List<SqlData> rows, SqlData currentRow)
		{
			// if cat is null, variants are analyzed
			if (SqlHelper.SafeCastValue<int>(currentRow[TableList.HpdCpm.Mapping.CategoryType]).GetValueOrDefault() == 0)
			{
				// Runs only when the current row's category is null or 0, since GetValueOrDefault
				// maps null to 0. The part id must be an int, or the cast throws.
				var id = (int)currentRow[TableList.Cpm.Part.Id];
				// The first other row whose variant id equals this part id and whose category is
				// not DBNull supplies the value.
				var rec = rows
					.Where(cat => (int)cat[TableList.Cpm.Variant.Id] == id)
					.Where(r => !(r[TableList.HpdCpm.Mapping.CategoryType] is DBNull))
					.FirstOrDefault();
				if (rec == null)
					return;

				// currentRow is changed in place. If no donor row exists, it keeps its empty
				// category.
				currentRow[TableList.HpdCpm.Mapping.CategoryType] = rec[TableList.HpdCpm.Mapping.CategoryType];
			}
		}

		#region - SQL - 

		public static Select SelectAccessoryListsWithLinkedParts(SqlExpr where = null, int? limit = null, params object[] columns)
		{
			// If no columns are given, every column of the four joined tables is selected.
			if (columns == null || columns.Length == 0)
				columns = new object[] {
					Cpm.AccessoryList.AllColumns,
					Cpm.AccessoryListPosition.AllColumns,
					Hpd.MappingAccessoryList.AllColumns,
					Hpd.Part.AllColumns};

			var job = new Select(columns)
			{
				From = Cpm.AccessoryList.TableName,
				Join = new Join(Cpm.AccessoryListPosition.TableName, Cpm.AccessoryList.Id, Cpm.AccessoryListPosition.Id, JoinType.Left)

				.JoinTo(Hpd.MappingAccessoryList.TableName, Hpd.MappingAccessoryList.CpmAccessoryListId, Cpm.AccessoryList.Id, JoinType.Left)
				.JoinTo(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.MappingAccessoryList.Guid, JoinType.Left),

				Top = limit ?? 0,
				Where = where
			};
			return job;
		}

		/// <summary>
		/// The join is supplied by the caller; with none, only the mapping table is read.
		/// </summary>
		public static Select SelectHpdMappingAccessory(SqlExpr where = null, int? limit = null, Join join = null)
		{
			var job = new Select(
				Hpd.MappingAccessoryList.AllColumns)
			{
				From = Hpd.MappingAccessoryList.TableName,
				Join = join,
				Top = limit ?? 0,
				Where = where
			};
			return job;
		}

		#endregion

		public static int? GetHpdPartId(string guid, System.Data.IDbTransaction transaction)
		{
			// GetRow runs the query at once within the given transaction, reading at most one part
			// with this GUID.
			var row = new Select(Hpd.Part.Id)
			{
				Top = 1,
				From = Hpd.Part.TableName,
				Where = Hpd.Part.Guid == guid
			}.GetRow(transaction);

			if (row == null)
				return null;

			// Null is returned both when no part matches and when the id value cannot be cast to
			// int.
			return SqlHelper.SafeCastValue<int>(row[Hpd.Part.Id]);
		}

		public static CategoryType GetHpdCategoryType(GUIDVer guidVer, System.Data.IDbTransaction transaction)
		{
			var row = new Select(Hpd.Part.Category)
			{
				Top = 1,
				From = Hpd.Part.TableName,
				Where = Hpd.Part.Guid == guidVer.GUID
			}.GetRow(transaction);

			// When no HPD part has this GUID, a fixed cast constant is returned. This differs from
			// the Unspecified returned when the part exists but has no category.
			if (row == null)
				return (CategoryType)536870917;

			var category = SqlHelper.SafeCastValue<int>(row[Hpd.Part.Category]);
			if (category == null)
				return CategoryType.Unspecified;
			return (CategoryType)category;
		}
		#endregion
	}

	#region - POCOs - 

	[System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
	public class MasterDataPartType : IEquatable<MasterDataPartType>, Common.Interfaces.IDebuggerDisplayable
	{
		public static MasterDataPartType FromSqlRecordCpmTable(SqlData dataRecord)
		{
			// Each missing value falls back to 0, except the class, which falls back to 1. The
			// values are read as short and then cast to the platform enums.
			return new MasterDataPartType(
			   (PlatformCore.Enums.ProductTopGroups)GetRecordValue<short>(dataRecord, TableList.Cpm.Part.ProductTopGroup, 0),
			   (PlatformCore.Enums.ProductGroups)GetRecordValue<short>(dataRecord, TableList.Cpm.Part.ProductGroup, 0),
			   (PlatformCore.Enums.ProductSubGroups)GetRecordValue<short>(dataRecord, TableList.Cpm.Part.ProductSubGroup, 0),
			   (PlatformCore.Enums.PlatformPartType)GetRecordValue<short>(dataRecord, TableList.Cpm.Part.Class, 1)
			   );
		}

		public static MasterDataPartType FromSqlRecordHpdMappingTable(SqlData dataRecord)
		{
			// try to analyse category type
			var cat = (CategoryType)GetRecordValue<int>(dataRecord, TableList.HpdCpm.Mapping.CategoryType, 0);
			var productTopGroup = GetRecordValue<short>(dataRecord, TableList.HpdCpm.Mapping.ProductTopGroup, 0);
			var productGroup = GetRecordValue<short>(dataRecord, TableList.HpdCpm.Mapping.ProductGroup, 0);
			var productSubGroup = GetRecordValue<short>(dataRecord, TableList.HpdCpm.Mapping.ProductSubGroup, 0);

			// Only SymbolPart and ElectricalComponent categories get the Part class; every other
			// category, including 0 when the column is missing, keeps the constructor's
			// Unspecified default.
			switch (cat)
			{
				case CategoryType.SymbolPart:
				case CategoryType.ElectricalComponent:

					PlatformCore.Enums.PlatformPartType productCat = PlatformCore.Enums.PlatformPartType.Part;

					return new MasterDataPartType((PlatformCore.Enums.ProductTopGroups)productTopGroup, (PlatformCore.Enums.ProductGroups)productGroup, (PlatformCore.Enums.ProductSubGroups)productSubGroup, productCat);
				default:
					return new MasterDataPartType((PlatformCore.Enums.ProductTopGroups)productTopGroup, (PlatformCore.Enums.ProductGroups)productGroup, (PlatformCore.Enums.ProductSubGroups)productSubGroup);
			}
		}

		/// <summary>
		/// Returns defValue when SafeCastValue yields null, which covers a missing value and one
		/// that cannot be cast to T.
		/// </summary>
		private static T GetRecordValue<T>(SqlData rec, Mapping.DataKeys.TableColumnKey colKey, T defValue) where T : struct
		{
			var val = SqlHelper.SafeCastValue<T>(rec[colKey]);
			if (val == null)
				return defValue;
			return val.Value;
		}

		#region - Initialization - 

		public PlatformCore.Enums.ProductTopGroups ProductTopGroup
		{
			get;
		}

		public PlatformCore.Enums.ProductGroups ProductGroup
		{
			get;
		}

		public PlatformCore.Enums.ProductSubGroups ProductSubGroup
		{
			get;
		}

		public PlatformCore.Enums.PlatformPartType ProductClass
		{
			get;
		}

		public MasterDataPartType(PlatformCore.Enums.ProductTopGroups productTopGroup, PlatformCore.Enums.ProductGroups productGroup, PlatformCore.Enums.ProductSubGroups productSubGroup, PlatformCore.Enums.PlatformPartType productClass = PlatformCore.Enums.PlatformPartType.Unspecified)
		{
			this.ProductTopGroup = productTopGroup;
			this.ProductGroup = productGroup;
			this.ProductSubGroup = productSubGroup;
			this.ProductClass = productClass;
		}
		#endregion

		#region - Helper methods - 

		#region - Debug Display

		public string DebuggerDisplay
		{
			get
			{
				return Common.Extensions.StringExtension.FormatMe("{0} - {1} - {2} ({3})", ProductTopGroup, ProductGroup, ProductSubGroup, ProductClass);
			}
		}

		#endregion

		#region IEquatable implementation

		/// <summary>
		/// Two instances are equal when all four classification values match.
		/// </summary>
		public bool Equals(MasterDataPartType other)
		{
			if (other == null)
				return false;

			return other.ProductTopGroup == ProductTopGroup &&
				   other.ProductGroup == ProductGroup &&
				   other.ProductSubGroup == ProductSubGroup &&
				   other.ProductClass == ProductClass;
		}

		#endregion

		#region Overriden Overloads

		/// <summary>
		/// Weighted sum of the same four fields Equals compares, so equal instances hash alike. For
		/// example, values 1, 2, 3, 4 give 1 + 26 + 69 + 124 = 220.
		/// </summary>
		public override int GetHashCode()
		{
			return ((int)ProductTopGroup + ((int)ProductGroup) * 13 + ((int)ProductSubGroup) * 23 + ((int)ProductClass) * 31);
		}

		public override bool Equals(object obj)
		{
			// Any object that is not a MasterDataPartType becomes null through as, and Equals then
			// returns false.
			return Equals(obj as MasterDataPartType);
		}
		#endregion
		#endregion
	}

	/// <summary>
	/// A dictionary from data keys to arbitrary values; it adds no members of its own.
	/// </summary>
	public class MasterDataProcessorDict : Dictionary<Mapping.DataKeys.DataKey, object>
	{
		#region - Initialization - 

		public MasterDataProcessorDict()
		{
		}

		#endregion
	}
	#endregion
}
