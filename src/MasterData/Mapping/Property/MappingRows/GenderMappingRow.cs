/*
 * Maps connector gender between function templates and the GENDER property. Map reads connector
 * definition templates, or connector function templates when there are none. It sets Male or
 * Female only when a single gender is found; a mix of the two, a hermaphrodite definition or no
 * match leaves Undefined. The inherited RevMap writes the FunctionDefId that matches the gender
 * into the first connector definition template, or into a new one.
 */
using System.Collections.Generic;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using FPROP = QUADATO.Harness.Core.Props.FLEX_PROPERTY;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows
{
	using Property = QUADATO.Harness.Core.Props.Property;

	public class GenderMappingRow : FuncTemplateMappingRowBase
	{
		/// <summary>
		/// The ConnectorMale id in the save definition is never written, because the overridden
		/// default fill below omits the id and takes it from the gender data instead.
		/// </summary>
		public GenderMappingRow() : base(FuncTemplateRowTypes.FuncTemplateConnectorDefinition, Cpm.FunctionTemplate.FunctionDefId, new FuncTemplateRowDef(FuncDefCategory.Plug, FuncDefGroup.PhysicalObject, FuncDefId.ConnectorMale)) { }

		public override bool GetDataForFuncTemplate(GenericPart part, out object data)
		{
			data = null;

			// Without a gender value RevMap is stopped and nothing is written.
			Property prGender = part.Properties[FPROP.GENDER];
			if (prGender == null || prGender.ValueHolder == null)
			{
				return false;
			}

			Gender gender = (Gender)prGender.ValueHolder.NumVal;
			GenderQuerrySupport.GenderConversion.TryGetByFirst(gender, out FuncDefId functionId);
			short val = (short)functionId;
			data = val;
			return true;
		}

		/// <summary>
		/// Map is overridden below and does not call this method.
		/// </summary>
		public override bool FillGenericPart(GenericPart part, MasterDataProcessorDict dataDict, object data) => true;

		protected override void FillDefaultFunctionTemplateDef(SqlDataFDUpdate ftRowData)
		{
			ftRowData.Add(Cpm.FunctionTemplate.FunctionDefCategory, (short)_funcTemplateForSave.FuncDefCategory);
			ftRowData.Add(Cpm.FunctionTemplate.FunctionDefGroup, (short)_funcTemplateForSave.FuncDefGroup);
		}

		public override bool Map(MasterDataProcessorDict dataDict, GenericPart part)
		{
			/*
			 * V plateform není explicitně hermafrodit, pokud není danná definice přidaná.
			 * 
			 * male V female = hermafordit
			 */
			Gender gender = Gender.Undefined;

			bool male = false, female = false, hermafrodit = false;
			IEnumerable<SqlData> definitions = dataDict.GetFilteredFunctionTemplates(FuncTemplateRowTypes.FuncTemplateConnectorDefinition);
			// The fallback classifies connector functions by category, group and id when no
			// connector definition rows exist.
			if (definitions.IsNullOrEmpty())
			{
				var functions = dataDict.GetFilteredFunctionTemplates(FuncTemplateRowTypes.FuncTemplateConnector);
				foreach (SqlData function in functions)
				{
					int fid = (short)function[Cpm.FunctionTemplate.FunctionDefId];
					int group = (short)function[Cpm.FunctionTemplate.FunctionDefGroup];
					int category = (short)function[Cpm.FunctionTemplate.FunctionDefCategory];
					if (GenderQuerrySupport.IsHermaphroditeFunctionDefinition(category, group, fid))
					{
						hermafrodit = true;
						break;
					}
					if (GenderQuerrySupport.IsMaleFunctionDefinition(category, group, fid))
					{
						male = true;
					}
					if (GenderQuerrySupport.IsFemaleFunctionDefinition(category, group, fid))
					{
						female = true;
					}
					// For example, a male row followed by a female row marks the connector as
					// hermaphrodite and ends the scan.
					if (male && female)
					{
						hermafrodit = true;
						break;
					}
				}
			}
			else
			{
				foreach (SqlData row in definitions)
				{
					int fid = (short)row[Cpm.FunctionTemplate.FunctionDefId];
					// A definition that converts to Gender.Undefined counts as hermaphrodite.
					GenderQuerrySupport.GenderConversion.TryGetBySecond((FuncDefId)fid, out var def);
					if (def == Gender.Male)
					{
						male = true;
					}
					else if (def == Gender.Female)
					{
						female = true;
					}
					else if(def == Gender.Undefined)
					{
						hermafrodit = true;
						break;
					}
					if (male && female)
					{
						hermafrodit = true;
						break;
					}
				}
			}
			// Hermaphrodite, or no male or female match, leaves gender as Undefined.
			if (!hermafrodit)
			{
				if (male)
				{
					gender = Gender.Male;
				}
				else if (female)
				{
					gender = Gender.Female;
				}
			}

			// The property holds the enum number together with its localised text from the
			// "Library" group.
			part.Properties[FPROP.GENDER] = new Property(
				FPROP.GENDER,
				new ValueHolder(
					(int)gender, 
					Common.Singleton<Common.LrsSystem.LRS>.Instance.GetEnum("Library", gender)
					)
				);
			return true;
		}
	}
}
