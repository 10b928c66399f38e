/*
 * Runs a part search against the master-data store and serves the cached results to a category
 * view. BeginQuery stores the filter and calls ReloadQuery. ReloadQuery asks a
 * MasterDataQueryAssistant, built from the processors and connection, for matching parts and keeps
 * them in _foundParts. GetCategories and QueryParts read only that cached list, so they reflect
 * the last load until ReloadQuery runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.MasterData.Processors;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Controls;
using QUADATO.Harness.Common;

namespace QUADATO.Harness.StdProviders.MasterData
{
  class MasterDataQuery : ILibraryQuery
  {
    private readonly MasterDataQueryAssistant _assistant;
    private readonly CategoryViewSettings _catViewSettings;
    private List<GenericPart> _foundParts = new List<GenericPart>();

    PartQueryExpression _queryFilter;

    public MasterDataQuery(MasterDataProcessorContainer processors, Connection connection, CategoryViewSettings catViewSettings)
    {
      _assistant = new MasterDataQueryAssistant(processors, connection);
      _catViewSettings = catViewSettings;
    }

    public void BeginQuery(PartQueryExpression query)
    {
      _queryFilter = query;
      ReloadQuery();
    }

    public void ReloadQuery()
    {
      try
      {
        _foundParts = _assistant.GetParts(_queryFilter).ToList();
      }
      catch (LibraryProviderConnectionException lpce)
      {
        // A connection failure yields an empty result and a warning box instead of an exception,
        // so later category and part calls see no parts.
        _foundParts = new List<GenericPart>();
        FlexMessageBox.ShowText(FlexMessageBox.Type.Warning, FlexMessageBox.Buttons.Ok, lpce.Message, false);
      }
    }

    public IEnumerable<Category> GetCategories()
    {
      RedPillMod.Assert(_foundParts != null, "jane.roe", "MasterDataQuery: called GetCategories() without calling BeginQuery()?", true, false, false);
 			return _foundParts.GetCategoryTree(_catViewSettings.TreeLevels).Where(c => c.Type != CategoryType.Unknown).Distinct();
    }

    public IEnumerable<GenericPart> QueryParts(Category cat)
    {
      // The "as" cast turns any Category that is not a CategoryDynamic into null before it reaches
      // FilterParts.
      return _foundParts.FilterParts(cat as CategoryDynamic);
    }
  }
}
