namespace QUADATO.Harness.StdProviders.MasterData
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using QUADATO.Harness.Core;
   using QUADATO.Harness.Core.Extensions;
   using QUADATO.Harness.Core.LibEntities;

   /// <summary>
   /// Lazily created singleton holding the groups of categories that can be converted into one
   /// another.
   /// </summary>
   public class MappingInfoChangeConversionList
   {
      #region Singleton
      /// <summary>
      /// The single instance.
      /// </summary>
      private static MappingInfoChangeConversionList _instance;

      /// <summary>
      /// Gets the instance.
      /// </summary>
      /// <value>
      /// The instance.
      /// </value>
      public static MappingInfoChangeConversionList Instance
      {
         get { return _instance ?? (_instance = new MappingInfoChangeConversionList()); }
      }
      #endregion

      /// <summary>
      /// Name: MappingInfoChangeConversionList 
      /// this list defines which chunks should be retained if the type changes, if one type is not listed, then nothing is retained if that category-type alone is changed
      /// 
      /// structure: list of elemts containing
      ///         1. a hashset of categories which can be freely changed between each other and retain all parameters
      ///         2. a system lis of chunks which cannot be changed between each other but should be still retained
      /// </summary>
      private static readonly List<Tuple<HashSet<CategoryType>, List<string>>> _categoryConversions = new List<Tuple<HashSet<CategoryType>, List<string>>>();

      private MappingInfoChangeConversionList()
      {
         // The table is static, so a second construction would append duplicate groups. Only the
         // singleton path prevents that.
         CreateConversionTable();
      }

      private void CreateConversionTable()
      {
         // All special components
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInSpecialComponentGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All connectors
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInConnectorGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All 2d elements
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsIn2DElementGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All surface protection
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInSurfaceProtectionGroup()).ToHashSet(),
                                   new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All leading tape
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInLeadingPartGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All cables
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInCableGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All assemblies
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInAssemblyGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));

         // All simple parts
         _categoryConversions.Add(new Tuple<HashSet<CategoryType>, List<string>>
                                  (CategoryTypeExtension.GetTypes(type => type.IsInPartGroup()).ToHashSet(),
                                  new List<string>() { "FULL_COMPATIBILITY_FLAG" }));
      }

      public List<string> GetCompatibleChunks(CategoryType firstCategory, CategoryType secondCategory)
      {
         // The first group that contains both categories wins, so the order of the groups matters
         // when a category belongs to several groups.
         foreach (Tuple<HashSet<CategoryType>, List<string>> tuple in _categoryConversions)
         {
            if (tuple.Item1.Contains(firstCategory) && tuple.Item1.Contains(secondCategory))
            {
               return tuple.Item2;
            }
         }

         // When no group matches, nothing beyond the always persistent chunks is kept. A new list
         // is returned each time, while a matching group returns the shared list itself.
         return new List<string>(); // empty list
      }
   }
}
