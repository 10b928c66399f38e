namespace QUADATO.Harness.StdProviders.MasterData
{
   using System.Collections.Generic;
   using System.Linq;
   using System.Reflection;
   using QUADATO.Harness.Common.Extensions;
   using QUADATO.Harness.Core;
   using QUADATO.Harness.Core.Extensions;

   /// <summary>
   /// Lazily created singleton that lists the chunk names and works out which chunks survive a
   /// category change. Creation of the instance is not synchronized.
   /// </summary>
   public class MappingInfoChange
   {
      #region Singleton
      /// <summary>
      /// The single instance.
      /// </summary>
      private static MappingInfoChange _instance = null;

      /// <summary>
      /// Gets the instance.
      /// </summary>
      /// <value>
      /// The instance.
      /// </value>
      public static MappingInfoChange Instance
      {
         get { return _instance ?? (_instance = new MappingInfoChange()); }
      }
      #endregion

      public List<string> AllChunks
      {
         get { return _allChunks; }
      }

      private readonly List<string> _allChunks = new List<string>();

      private MappingInfoChange()
      {
         // get the chunk names
         _allChunks.AddRange(typeof(Chunks).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
            .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
            .Where(chunk => chunk.GetCustomAttributes(typeof(ProviderSpecific), true)
                            .EmptyOrAny(attr => ((ProviderSpecific)attr).ChunkType == LibraryProviderType.STANDARD))
            .Select(fi => fi.GetRawConstantValue().ToString()));
      }

      /// <summary>
      /// These chunks are kept on every category change, whatever the conversion table says.
      /// </summary>
      private readonly List<string> _alwaysPersistentChunks = new List<string>() { "Attached_Doc" };

      /// <summary>
      /// Get a list of compatible chunks, i.e. all chunks which can be copied inside the current category
      /// </summary>
      /// <param name="oldMir"></param>
      /// <param name="newMir"></param>
      /// <returns></returns>
      public IEnumerable<string> GetCompatibleChunks(MappingInfo oldMir, MappingInfo newMir)
      {
         // With the same category, everything is kept and the flag alone is returned. Otherwise
         // dynamic chunk names get a "%" suffix, which suggests a LIKE pattern for the stored
         // names.
         return oldMir.CategoryType == newMir.CategoryType
            ? new List<string>() { "FULL_COMPATIBILITY_FLAG" }
            :
                        // always persistent chunks are regardless of the category
            _alwaysPersistentChunks.Concat(MappingInfoChangeConversionList.Instance.GetCompatibleChunks(oldMir.CategoryType, newMir.CategoryType))
               .Select(chunk => Chunks.IsDynamic(chunk) ? chunk + "%" : chunk);
      }

   }
}
