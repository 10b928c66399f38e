/*
 * Base class for rows that tie one column of the first matching function template to a part
 * property. Map finds that template and passes the column value to FillGenericPart. RevMap gets
 * the value from GetDataForFuncTemplate and appends an update row to the shared template list.
 * That row goes either at the existing template's position or after the current highest position,
 * with the default definition columns filled in. The list is created on demand so that several
 * rows can append to the same list.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	public abstract class FuncTemplateMappingRowBase : MappingRowBase
	{	
		protected readonly Dictionary<FuncDefCategory, List<FuncDefId>> _definitionIDs;
		protected readonly TableColumnKey _source;
		protected readonly FuncTemplateRowDef _funcTemplateForSave;

		/// <summary>
		/// Returning false aborts RevMap; a null result still adds a row that carries only the
		/// position and definition columns.
		/// </summary>
		public abstract bool GetDataForFuncTemplate(GenericPart part, out object data);

		public abstract bool FillGenericPart(GenericPart part, MasterDataProcessorDict dataDict, object data);

		protected FuncTemplateMappingRowBase(Dictionary<FuncDefCategory, List<FuncDefId>> definitionIDs, TableColumnKey source, FuncTemplateRowDef funcTemplateForSave)
		{
			_definitionIDs = definitionIDs;
			_source = source;
			_funcTemplateForSave = funcTemplateForSave;
		}

		public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
		{
			SqlData firstDefinition = GetFirstAllowedFunctionTemplate(dataDict, _definitionIDs);
			// Having no matching template is not an error: the part is left unchanged and true is
			// returned, while a null column value returns false.
			if (firstDefinition != null)
			{
				object val = firstDefinition[_source];
				if (val == null)
				{
					return false;
				}
				if (!FillGenericPart(part, dataDict, val))
				{
					return false;
				}
			}

			return true;
		}

		public override bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
		{
			object data;
			if (!GetDataForFuncTemplate(part, out data))
			{
				return false;
			}

			// This must run first, because it may create the empty list that the lookup and
			// position calculation below rely on.
			List<SqlData> functionTemplates = GetOrCreateListOfAllFunctionTemplates(dataDict);
			SqlData firstDefinition = GetFirstAllowedFunctionTemplate(dataDict, _definitionIDs);

			SqlDataFDUpdate ftRowData = new SqlDataFDUpdate();
			if (firstDefinition == null)
			{
				// With positions 1, 4 and 2 the new template gets 5, and an empty list gives 1.
				// Rows already appended in this pass count too, so each new template gets its own
				// position.
				short position = (short)(GetCurrentMaxPosition(functionTemplates) + 1);
				ftRowData.Add(Cpm.FunctionTemplate.Position, position);
				FillDefaultFunctionTemplateDef(ftRowData);
			}
			else
			{
				// The existing position is reused so that the update row addresses that template.
				ftRowData.Add(Cpm.FunctionTemplate.Position, firstDefinition[Cpm.FunctionTemplate.Position]);
			}

			if (data != null)
			{
				ftRowData.Add(_source, data);
			}

			functionTemplates.Add(ftRowData);

			return true;
		}

		protected virtual void FillDefaultFunctionTemplateDef(SqlDataFDUpdate ftRowData)
		{
			ftRowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, (short)_funcTemplateForSave.FuncDefCategory);
			ftRowData.Add(Cpm.FunctionTemplate.FunctionDefGroup, (short)_funcTemplateForSave.FuncDefGroup);
			ftRowData.Add(Cpm.FunctionTemplate.FunctionDefId, (short)_funcTemplateForSave.FuncDefId);
		}

		protected static List<SqlData> GetOrCreateListOfAllFunctionTemplates(MasterDataProcessorDict dataDict)
		{
			// If no list exists yet, a new one is registered under the function-templates key, so
			// later calls and other rows share it.
			List<SqlData> functionTemp = dataDict.TryGetFunctionTemplates();
			if (functionTemp == null)
			{
				functionTemp = new List<SqlData>();
				dataDict.Add(new MetaDataKey(MetaKey.FunctionTemplates), functionTemp);
			}
			return functionTemp;
		}

		protected static SqlData GetFirstAllowedFunctionTemplate(MasterDataProcessorDict dataDict, Dictionary<FuncDefCategory, List<FuncDefId>> definitionIds)
		{
			return dataDict.GetFilteredFunctionTemplates(definitionIds).FirstOrDefault();
		}

		/// <summary>
		/// A row whose position cannot be read as a short counts as 0.
		/// </summary>
		protected static short GetCurrentMaxPosition(List<SqlData> functionTemplates) => functionTemplates.Count == 0 ? (short)0 : functionTemplates.Max(ft => SqlHelper.SafeCastValue<short>(ft[Cpm.FunctionTemplate.Position]) ?? 0);
	}
}
