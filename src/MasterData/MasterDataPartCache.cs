namespace QUADATO.Harness.StdProviders.MasterData
{
   using System.Collections.Generic;
   using System.Linq;
   using QUADATO.Harness.Common.Extensions;
   using QUADATO.Harness.Core;
   using QUADATO.Harness.Core.Library;
   using QUADATO.Harness.Graphics;
   using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

   /// <summary>
   /// Extensions to MasterData dictionary for working with generic parts (stds)
   /// </summary>
   public class MasterDataPartCache
   {
      #region Fields
      /// <summary>
      /// A stored collection of GenericParts that link to eachother (duplicate entries removed)
      /// </summary>
      private readonly Dictionary<string, GenericPart> _partCache = new Dictionary<string, GenericPart>();
      #endregion

      #region Public methods
      /// <summary>
      /// Adds the specified part to the part collection
      /// </summary>
      /// <param name="guidVer"></param>
      /// <param name="part"></param>
      public void AddPart(string guidVer, GenericPart part)
      {
         // The indexer overwrites an existing entry with the same key instead of throwing.
         _partCache[guidVer] = part;
      }

      /// <summary>
      /// Returns a part from the part collection
      /// </summary>
      /// <param name="id"></param>
      /// <returns></returns>
      public GenericPart GetPart(string id)
      {
         GenericPart part;
         // A missing id yields null. A null id throws ArgumentNullException.
         _partCache.TryGetValue(id, out part);
         return part;
      }

      /// <summary>
      /// Removes a part from the collection
      /// </summary>
      /// <param name="id"></param>
      /// <returns></returns>
      public bool RemovePart(string id)
      {
         // Returns false when the id was not cached.
         return _partCache.Remove(id);
      }

      /// <summary>
      /// Empties the part collection
      /// </summary>
      public void Clear()
      {
         _partCache.Clear();
      }
      #endregion
   }
}
