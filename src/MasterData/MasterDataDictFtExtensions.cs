namespace QUADATO.Harness.StdProviders.MasterData
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using QUADATO.Harness.PlatformCore.Enums;
   using QUADATO.Harness.StdProviders.Constants;
   using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
   using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

   ///  <summary>
   ///  Methods for working with Function Templates inside the MasterData Dictionary.
   ///  </summary>
   public static class MasterDataDictFtExtensions
   {
      /// <summary>
      ///  Gets all defined Function Templates that exist in the cache, given a FuncDefCategory and a FuncDefId
      /// </summary>
      /// <param name="masterDataDict">Master data dictionary.</param>
      /// <param name="filter">Filter for the FuncDefCategory and FuncDefIds</param>
      /// <returns>Returns a collection of Function templates from the cache. If the FunctionTemplate category is not present in the master data dictionary an empty list is returned!</returns>
      public static IEnumerable<SqlData> GetFilteredFunctionTemplates(this MasterDataProcessorDict masterDataDict, Dictionary<FuncDefCategory, List<FuncDefId>> filter)
      {
         List<SqlData> function_templates = masterDataDict.TryGetFunctionTemplates();
         if (function_templates == null)
         {
            return Enumerable.Empty<SqlData>();
         }

         // A template matches when some filter entry has its category and either lists ANY_ID or
         // lists the template's id. A non-short or null cell never matches, and an empty filter
         // matches nothing.
         Func<SqlData, bool> filteringFunc = funcTemplate => filter.Any(defCategoryId =>
            (funcTemplate[TableList.Cpm.FunctionTemplate.FunctionDefCategory] as short?)
            == (short)defCategoryId.Key
            &&
            defCategoryId.Value
            .Any(defId => defId == FuncDefId.ANY_ID
            || (funcTemplate[TableList.Cpm.FunctionTemplate.FunctionDefId] as short?) == (short)defId));

         // do not take Meta Function Templates (RoutingFTs) into account
         return function_templates.Where(ft => !SqlHelper.SafeEquals<short>(ft[TableList.Cpm.FunctionTemplate.FunctionDefGroup], (short)FuncDefGroup.RoutingFt)
            && filteringFunc(ft));
      }

      /// <summary>
      ///  Gets all defined Function Templates that exist in the cache
      /// </summary>
      /// <returns>Returns a collection of Function templates from the cache. If the FunctionTemplate category is not present in the master data dictionary a null is returned!</returns>
      public static List<SqlData> TryGetFunctionTemplates(this MasterDataProcessorDict masterDataDict)
      {
         // This casts directly, so a stored value that is not a List<SqlData> throws
         // InvalidCastException instead of returning null.
         return masterDataDict.TryGetValue(new MetaDataKey(MetaKey.FunctionTemplates), out object function_templates) 
            ? (List<SqlData>)function_templates 
            : null;
      }
   }
}
