using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Logic;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.XML;

namespace QUADATO.Harness.StdProviders.XML
{
	public class XmlQuery : ILibraryQuery
	{
		/// <summary>
		/// handle to provider's local copy of MDMlibrary_new dataset
		/// </summary>
		private readonly XmlLibrary _ds;

		/// <summary>XmlLibraryProvider object that created this query</summary>
		private readonly XmlLibraryProvider _provider;

		/// <summary>converts between integer property ID encoding in XmlLibrary.xsd and the 
		/// QUADATO.Harness.Core.Props.PropID object </summary>
		private readonly Dictionary<PropID, int> _propIDmap;

		/// <summary>the found categories in the last executed query</summary>
		private DictionaryBidirectional<int, Category> _foundCategories;

		/// <summary>the found parts in the last executed query. Key: category ID</summary>
		private DictionaryKeyList<int, GUIDVerClass> _foundParts;

		/// <summary>the filter in the last BeginQuery call </summary>
		private PartQueryExpression _queryFilter;

		///<summary>a separate cache for storing the result of a part test with the current filter</summary>
		private Dictionary<string, Dictionary<int, bool>> _queryFilterCache;

		/// <summary>Generic private properites are computed specially, thus the dynamically constructed
		/// property does not need to be at the mercy of query optimizations  (and at the mollifying
		/// touch of the Provider!)</summary>
		private readonly Dictionary<PropID, Func<XmlLibrary.partRow, Property>> _propertyGetters;

		public XmlQuery(XmlLibrary dataset, XmlLibraryProvider provider)
		{
			_ds = dataset;
			_provider = provider;

			// generate a map between integer property ID encoding in XmlLibrary.xsd and the 
			// QUADATO.Harness.Core.Props.PropID object
			_propIDmap = _ds.property.Select(pr => Tuple.Create((PropID)pr, pr.id)).ToDictionary();

			// These properties are computed from related rows instead of being read as a single
			// propval entry.
			_propertyGetters = new Dictionary<PropID, Func<XmlLibrary.partRow, Property>>()
			{
				{(PropDef)FLEX_PROPERTY.CATEGORY, GetCategory},
				{(PropDef)FLEX_PROPERTY.SUPPLIER, GetSupplier},
				{(PropDef)FLEX_PROPERTY.MANUFACTURER, GetManufacturer},
				{(PropDef)FLEX_PROPERTY.PART_NAME, GetPartName},
				{(PropDef)FLEX_PROPERTY.VARIANT, GetPartVariant},
				{(PropDef)FLEX_PROPERTY.GUID, GetPartGuid},
				{(PropDef)FLEX_PROPERTY.PART_TYPE, GetPartType},
				{(PropDef)FLEX_PROPERTY.LICENSE, GetLicense},
				{(PropDef)FLEX_PROPERTY.USER_CHOSE_TAGS, GetTags},
				{(PropDef)FLEX_PROPERTY.MATERIAL_NAME, GetMaterialName},
				{(PropDef)FLEX_PROPERTY.PATTERN_NAME, GetPatternName},
			};
		}

		// start querying from supplied context
		public void BeginQuery(PartQueryExpression query)
		{
			_queryFilter = query.WithFilteredCategories();
			// The result cache is tied to the filter, so it is replaced on every BeginQuery;
			// ReloadQuery keeps it and reuses earlier results.
			_queryFilterCache = new Dictionary<string, Dictionary<int, bool>>();

			ReloadQuery();
		}

		// start or repeat querying, based on the last supplied context
		// so this will not reset category expansion
		public void ReloadQuery()
		{
			// Found categories and parts are rebuilt on each reload, while the per-filter cache
			// survives across reloads.
			_foundCategories = new DictionaryBidirectional<int, Category>();
			_foundParts = new DictionaryKeyList<int, GUIDVerClass>();

			// all propertyIDs the query depends on
			var queriedPropDefs = (from term in _queryFilter.PropertyPart
								   from cl in term.EmptyIfNull() //this extension method works on null values returning an empty enumerable
								   where cl != null
								   select (PropID)cl.Property.PropDef).
				Distinct()

				// convert PropDef=>PropDef:int where int=the internal propert ID in the XML schema
				.Select(pid => Tuple.Create((PropDef)pid, _propIDmap.TryGet(pid)))
				.ToArray();

			foreach (var pr in _ds.part)
			{
				// The category type test runs before the cache lookup, so its result is never
				// cached and is evaluated again on every reload.
				if (!TestRowType(pr, _queryFilter.CategoryPart)) // part type is not passing
				{
					continue;
				}

				// does this part pass the property parts of the query?
				bool? testResult = null;

				// Cache entries are keyed by uname and then by integer version, so two versions of
				// one part are tested and stored separately.
				var name = pr.uname;
				var version = pr.version;

				// cache hit!
				if (_queryFilterCache.ContainsKey(name) && _queryFilterCache[name].ContainsKey(version))
				{
					testResult = _queryFilterCache[name][version];
				}

				// A cached false skips the part here without re-evaluating it; a cached true still
				// falls through to record the part's category and GUID/version below.
				if (!testResult.HasValue || testResult.Value == true)
				{
					// get the properties, in the dynamic,virtual mode as well,  for the query-relevant PropDefs
					// handling of other properties may be undefined. 
					if (!testResult.HasValue)
					{
						// Only the properties the filter refers to are fetched; other properties
						// of the row are not looked up.
						var ourProps = GetPartRowProperties(pr, queriedPropDefs).ToArray();
						var passes = _queryFilter.PropertyPart.Evaluate(ourProps);

						if (!_queryFilterCache.ContainsKey(name))
						{
							_queryFilterCache.Add(name, new Dictionary<int, bool>());
						}

						if (!_queryFilterCache[name].ContainsKey(version))
						{
							// The entry is created as false first and overwritten below, so the
							// slot exists before the result is stored.
							_queryFilterCache[name].Add(version, false);
						}
						else
						{
							// remove stale entries in this UName/Version slot
							_queryFilterCache[name].RemoveWhere(
								(key, value) => PartVersion.SameMajorMinor(key, version));
						}

						// The result is stored before the pass check, so failing parts are cached
						// as well and are skipped on later reloads with the same filter.
						_queryFilterCache[name][version] = passes;

						if (passes == false)
						{
							continue;
						}
					}

					// Parts are grouped by their category row id, and that id is the key into both
					// found collections.
					var cid = pr.categoryRow.id;

					// Each category is added only once, even when many of its parts pass.
					if (!_foundCategories.ContainsFirst(cid))
					{
						_foundCategories.Add(cid, GetCategoryByCatID(cid));

					}
					_foundParts.Add(cid, new GUIDVerClass(pr.uname, pr.version));
				}
			}
		}

		/// <summary>Get a list of unique categories which contain parts that pass the query
		/// </summary>
		public IEnumerable<Category> GetCategories()
		{
			var result = _foundCategories.Select(p => p.Second).ToList();

			// Only the first dynamic category found gets its path replaced with the one built by
			// CategoryDynamic.
			var any = result.FirstOrDefault(c => c.Type == CategoryType.HarnessDynamicCategories);

			// if there is any dynamic category included in the result, set its path
			if (any != null)
			{
				any.Path = new CategoryDynamic(CategoryType.HarnessDynamicCategories).Path;
			}

			return result;
		}

		/// <summary>get all the parts of this query within a certain category.
		/// if category is null, implies the category-defining terms are implied true 
		/// (e.g. as if the query is filtering over all of the result, all categories,
		/// or other extra-category properties
		/// </summary>
		public IEnumerable<GenericPart> QueryParts(Category cat)
		{
			if (cat == null) // means this very category test is ignored by the query itself
			{
				return GetAllFoundParts();
			}

			// convert to a more relaxed same-instance-comparable object
			var fcat = new Category(cat.Path, cat.Type);

			// handle stale categories
			if (!_foundCategories.TryGetBySecond(fcat, out var catID))
			{
				return Enumerable.Empty<GenericPart>();
			}

			// Parts are fetched from the provider lazily, only as the result is enumerated.
			return _foundParts[catID].Select(GetPartByGuidVer);
		}

		/// <summary>Get all parts of this query, no matter what category it
		/// is defined in </summary>
		private IEnumerable<GenericPart> GetAllFoundParts()
		{
			// Before any query has run the found parts are null, and an empty sequence is
			// returned.
			return _foundParts == null 
				? Enumerable.Empty<GenericPart>() 
				: _foundParts.Values.SelectMany(gvList => gvList.Select(gv => GetPartByGuidVer(gv)));
		}

		private Category GetCategoryByCatID(int cid)
		{
			return _ds.category.FindByid(cid);
		}

		/// <summary>retrieve a complete part object by its GV, using the provider's
		/// backend methods used by the provider to return parts</summary>
		private GenericPart GetPartByGuidVer(GUIDVerClass gv)
		{
			return _provider.FillPart(_ds.part.FindByunameversion(
				gv.GUID, gv.Version));
		}

		/// <summary>verify category part above</summary>
		private bool TestRowType(XmlLibrary.partRow pr, Term categoryTerm)
		{
			var type = (CategoryType)pr.categoryRow.type;
			// The part's category type is wrapped as a numeric PART_TYPE property, so the category
			// term can be evaluated like any property term.
			return categoryTerm.Evaluate(new Property(FLEX_PROPERTY.PART_TYPE, "", (double)type).Enumerate());
		}

		/// <summary>Given a PartRow and a subset of PropDefs supported by this query/provider
		/// , return the properties on that PartRow with the given PropDef;
		/// Propdef int specifes PropertyID in schema
		/// </summary>
		private IEnumerable<Property> GetPartRowProperties(XmlLibrary.partRow pr, IEnumerable<Tuple<PropDef, int>> propDefs)
		{
			// Getters that return null are dropped, so a part lacking a property simply has no
			// value for it in the evaluation.
			return propDefs.Select(pid => GetPartRowProperty(pr, pid.Item1, pid.Item2)).WhereNotNull();
		}

		/// <summary>private accesor, gets the specific property on the specific part row </summary>
		private Property GetPartRowProperty(XmlLibrary.partRow pr, PropDef propdef, int propXmlID)
		{
			// property has some dynamic formatting
			if (_propertyGetters.TryGetValue(propdef, out var getter) && getter != null)
			{
				return getter(pr);
			}

			// Properties without a getter are read directly from propval by part id and the XML
			// property id from the map.
			return _ds.propval.FindByid_partid_prop(pr.id, propXmlID);
		}

		/// <summary>
		/// fetch category from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetCategory(XmlLibrary.partRow partRow)
		{
			return new Property(PropDefArray.Instance[FLEX_PROPERTY.CATEGORY], 
							new ValueHolder(partRow.categoryRow.path));

		}

		/// <summary>
		/// fetch supplier from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetSupplier(XmlLibrary.partRow partRow)
		{
			// Names of type 1 part name rows are joined with '$' after removing duplicates, for
			// example "A$B" from A, B, A.
			var manufacturerNamesAggregate = partRow.GetpartnameRows().
				Where(pnr => pnr.type == 1).
				Select(pnr => pnr.manufacturerRow.name).
				Distinct().
				Aggregate('$');

			return new Property(PropDefArray.Instance[FLEX_PROPERTY.SUPPLIER], 
								new ValueHolder(manufacturerNamesAggregate));
		}

		/// <summary>
		/// fetch manufacturer from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetManufacturer(XmlLibrary.partRow partRow)
		{
			// Same as the supplier, but taken from part name rows of type 3.
			var manufacturerNamesAggregate = partRow.GetpartnameRows().
				Where(pnr => pnr.type == 3).
				Select(pnr => pnr.manufacturerRow.name).
				Distinct().
				Aggregate('$');

			return new Property(PropDefArray.Instance[FLEX_PROPERTY.MANUFACTURER],
								new ValueHolder(manufacturerNamesAggregate));
		}

		/// <summary>
		/// fetch partname from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetPartName(XmlLibrary.partRow partRow)
		{
			// The first part name row of type 0 is used, and a part without one gets an empty
			// string.
			var partname = partRow.GetpartnameRows().Where(p => p.type == 0).Select(p => p.partname).FirstOrDefault() ?? string.Empty;
			return new Property(PropDefArray.Instance[FLEX_PROPERTY.PART_NAME], 
								new ValueHolder(partname));
		}

		/// <summary>
		/// fetch variant from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetPartVariant(XmlLibrary.partRow partRow)
		{
			return new Property(PropDefArray.Instance[FLEX_PROPERTY.VARIANT],
								new ValueHolder(partRow.variant));
		}

		/// <summary>
		/// fetch guid from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetPartGuid(XmlLibrary.partRow partRow)
		{
			return new Property(PropDefArray.Instance[FLEX_PROPERTY.GUID], 
								new ValueHolder(partRow.uname));
		}

		/// <summary>
		/// fetch part type from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetPartType(XmlLibrary.partRow partRow)
		{
			return new Property(PropDefArray.Instance[FLEX_PROPERTY.PART_TYPE], 
								new ValueHolder((double)partRow.categoryRow.type));
		}

		/// <summary>
		/// fetch license from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetLicense(XmlLibrary.partRow partRow)
		{
			// When the schema has no LICENSE property the part has no license property, and null
			// is returned.
			if(!_propIDmap.TryGetValue(PropDefArray.Instance[FLEX_PROPERTY.LICENSE], out var propval))
			{
				return null;
			}

			return _ds.propval.FindByid_partid_prop(partRow.id, propval);
		}

		/// <summary>
		/// fetch tags from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetTags(XmlLibrary.partRow partRow)
		{
			// Distinct tags are joined with '$' into a single value.
			var tagsAggregate = partRow.GettagsRows().
				Select(t => t.tag).
				Distinct().
				Aggregate('$');

			return new Property(PropDefArray.Instance[FLEX_PROPERTY.USER_CHOSE_TAGS],
								new ValueHolder(tagsAggregate));
		}

		/// <summary>
		/// fetch materialname from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetMaterialName(XmlLibrary.partRow partRow)
		{
			var propDef = (PropDef)FLEX_PROPERTY.MATERIAL_NAME;

			// The indexer throws if MATERIAL_NAME is missing from the schema's property table.
			var subPropValue = _propIDmap[propDef];
			var propvalRow = _ds.propval.FindByid_partid_prop(partRow.id, subPropValue);

			if (propvalRow is null)
			{
				return null;
			}

			var propvalRowStrval = propvalRow.strval;
			// The propval string holds the id of the material row; a missing row gives no property
			// instead of an error.
			var materialRow = _ds.material.FindByid(propvalRowStrval);

			if (materialRow is null)
			{
				return null;
			}

			var materialRowName = materialRow.name;

			return new Property(propDef, new ValueHolder(materialRowName));
		}

		/// <summary>
		/// fetch patternname from dataset
		/// </summary>
		/// <param name="partRow">XmlLibrary.partRow</param>
		/// <returns>QUADATO.Harness.Core.Props.Property</returns>
		private Property GetPatternName(XmlLibrary.partRow partRow)
		{
			var propDef = (PropDef)FLEX_PROPERTY.PATTERN_NAME;

			// The indexer throws if PATTERN_NAME is missing from the schema's property table.
			var subPropValue = _propIDmap[propDef];
			var propvalRow = _ds.propval.FindByid_partid_prop(partRow.id, subPropValue);
			if (propvalRow is null)
			{
				return null;
			}

			var propvalRowStrval = propvalRow.strval;
			// The propval string holds the id of the pattern row; a missing row gives no property.
			var patternRow = _ds.pattern.FindByid(propvalRowStrval);

			if (patternRow is null)
			{
				return null;
			}

			var patternRowName = patternRow.name;

			return new Property(propDef, new ValueHolder(patternRowName));
		}
	}
}
