/*
 * Serves master-data part chunks on top of the SQL storage base. It keeps an in-memory chunk cache
 * per part and routes several chunk kinds through storage-logic objects chosen by the part's
 * category. Opening a part maps its real fid to a fake fid that keys a MasterDataCache. Reads
 * check that cache before the database; saves for parts known to the database go to SQL and drop
 * the cached copy, while saves for other parts go only to the cache keyed by the given fid.
 * Attached documents are split between the chunk and the CPM part and grid tables, and imported 3D
 * geometry is tracked through a flag chunk plus per-fid import statuses and 3D macros.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Persistence.Serialization;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Localization;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Platform;
using QUADATO.Harness.Core.Serialization.FlexMemory;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Managers;
using QUADATO.Harness.Graphics.Persistence;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Cables;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.PlatformCore.FunctionDefinitions;
using QUADATO.Harness.PlatformCore.Geometry;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.HelperClasses;
using QUADATO.Harness.StdProviders.Interfaces;
using QUADATO.Harness.StdProviders.MasterData;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.Storage
{
	public class MasterDataStorage : SqlStorage, ICachedStorage, IStorageWithFidMap
	{
		/// <summary>
		/// Cap on attached documents. Reading stops adding documents at this count, and saving
		/// stores at most this many linked documents: 3 in part columns and the rest in grid rows.
		/// </summary>
		public const int AttachedDocumentsMaxCount = 20;

		/// <summary>
		/// Property id of the first grid row written for an attached document; each further row
		/// takes the next id, so the 4th and 5th linked documents get 22235 and 22236.
		/// </summary>
		public const int AttachedDocumentsP8PropertyId = 22235;

	    /// <summary>
	    /// Hpd and Cpm both resolve to tables held by TableList. Hpd.Mapping links a part GUID to
	    /// its CPM part id, which the attached-document queries below need before touching the CPM
	    /// tables.
	    /// </summary>
	    protected override Hpd Hpd
		{
			get { return TableList.HpdCpm; }
		}

		protected Cpm Cpm
		{
			get { return TableList.Cpm; }
		}

		#region Inner classes

		private class EntityInfo : Dictionary<string, object>
		{
			public LibEntity LibEntity { get; set; }
		}

		#endregion 

		//fid: real, unique fid
		//dictionary containing all chunks of a file for each fid
		private readonly Dictionary<int, MasterDataCache> _chunks;

		//mapping between real and "fake" fids (a "fake" fid is assigned to each file faced in MSA)
		private readonly DictionaryBidirectional<int, int> _fidMap;

		//external geometry statuses for each part. If for current fid is status success(2)...import successful..can recycle it(=close the part in phs)
		//									   if for current fid is status error(4)..import failed..do not move it to recycle bin yet..we want to reimport it
		//									   for all other cases it is no important
		private readonly Dictionary<int, GeometryImportStatus> _importStatuses;

		/// <summary>
		/// Cached 3D macros keyed by current fid; only non-null macros are stored, through
		/// Cache3DMacro, and RemoveCachedValues drops them per fid.
		/// </summary>
		private readonly Dictionary<int, Quadato3DMacro> _3dmacros;

		/// <summary>
		/// Initializes a new instance of the <see cref="MasterDataStorage"/> class.
		/// </summary>
		/// <param name="connection">The connection.</param>
		public MasterDataStorage(Connection connection)
			: base(connection)
		{
		    // All caches start empty; _chunks and _fidMap are filled together by CreateChunkCache
		    // and emptied together by StorageClose, so a mapping always has a cache behind it.
		    _chunks = new Dictionary<int, MasterDataCache>();
		    _fidMap = new DictionaryBidirectional<int, int>();
		    _importStatuses = new Dictionary<int, GeometryImportStatus>();
            _3dmacros = new Dictionary<int, Quadato3DMacro>();
		}

        /// <summary>
        /// Gets the import status - cached value only - cache is cleared at closing document
        /// </summary>
        /// <param name="currentFid">The current fid.</param>
	    public GeometryImportStatus GetImportStatus(int currentFid)
	    {
            // Statuses enter only through SetImportStatus, where the first value wins; an fid with
            // no entry reports NotTried, which makes StorageSaveImmediately skip saving the import
            // flag.
            if (_importStatuses.ContainsKey(currentFid))
            {
                return _importStatuses[currentFid];
            }
	        return GeometryImportStatus.NotTried;
	    }

        public Quadato3DMacro Get3DMacro(int currentFid)
        {
            // A fid with no cached macro yields null rather than an exception.
            if (_3dmacros.ContainsKey(currentFid))
            {
                return _3dmacros[currentFid];
            }
            return null;
        }

	    public void Cache3DMacro(int currentFid, Quadato3DMacro macro)
	    {
	        // A null macro is ignored, so it can neither overwrite nor clear a cached one; a later
	        // non-null macro replaces the earlier value.
	        if (macro != null)
	        {
	            _3dmacros[currentFid] = macro;
	        }
	    }

	    public void RemoveCachedValues(int currentFid)
	    {
	        // Both per-fid geometry entries are dropped, so the next flag read can record a fresh
	        // status and the next macro lookup returns null.
	        if (_importStatuses?.ContainsKey(currentFid) == true)
	        {
	            _importStatuses.Remove(currentFid);
            }
            if (_3dmacros?.ContainsKey(currentFid) == true)
            {
                _3dmacros.Remove(currentFid);
            }
        }

	    /// <summary>
	    /// Gets the FID that a Guid (part unique identifier)
	    /// is currently associated with. Please note that the
	    /// returned FID can differ on each query made on the
	    /// same database and same Guid in some corner situations.
	    /// </summary>
	    /// <param name="guidVer">The <see cref="T:QUADATO.Harness.Core.Common.GUIDVer" /> with a valid GUID identifying the given part.</param>
	    /// <returns>
	    /// FID value that the given GUID was associated with when the query was executed.
	    /// If the Guid is not valid, -1 is returned.
	    /// </returns>
	    public int GetCurrentFid(GUIDVer guidVer)
        {
            // A GUID for which GetPartId finds nothing yields -1 instead of null.
            return GetPartId(guidVer)?.Id ?? -1;
        }

		/// <summary>
		/// Not thread safe.
		/// </summary>
		/// <param name="guidVer"></param>
		public override int StorageOpenRead(GUIDVer guidVer)
		{
			// Only a positive fid gets a chunk cache; zero or negative results from the base open
			// are passed back with no cache created.
			var fid = base.StorageOpenRead(guidVer);
			if (fid > 0)
				CreateChunkCache(fid);
			return fid;
		}

		public override int StorageOpenWrite(GUIDVer guidVer)
		{
			// Same rule as StorageOpenRead; because CreateChunkCache reuses an existing mapping,
			// read and write opens of one fid share a single cache.
			var fid = base.StorageOpenWrite(guidVer);
			if (fid > 0)
				CreateChunkCache(fid);
			return fid;
		}

		/// <summary>
		/// Gets the chunks for reading, writing or copying.
		/// </summary>
		/// <param name="partFid">Identifier of the part.</param>
		public override IEnumerable<string> GetChunksForCopy(int partFid)
		{
			// FtMap holds the mapping link data read by DeserializeMappingLinkData and is left out
			// of copies; Except also drops duplicate names from the base list.
			var values = new string[] { TableList.MasterDataFieldNames.FtMap };
			return base.GetChunksForCopy(partFid).Except(values);
		}

		public override void StorageClose(int fid, bool fileChanged)
		{
			// An fid that directly keys a cache is a fake fid; closing it returns at once, without
			// closing that cache or calling the base close.
			if (_chunks.ContainsKey(fid))
				return;
			int mappedFid;
			// For a real fid with a mapping, the cache is closed and removed together with the
			// mapping before the base close, so later reads for this fid no longer see cached
			// chunks.
			if (_fidMap.TryGetByFirst(fid, out mappedFid))
			{
				_chunks[mappedFid].Close(true);
				_chunks.Remove(mappedFid);
				_fidMap.RemoveByFirst(fid);
			}
			base.StorageClose(fid, fileChanged);
		}

		/// <summary>
		/// Gets the buffer for the desired chunk according to the fid and the name.
		/// </summary>
		/// <param name="fid">The fid.</param>
		/// <param name="name">The name of the chunk.</param>
		/// <param name="onlyQuickAccess">if set to <c>true</c> [only quick access] - it loads only the chunks of the part that are sufficient for drawing.</param>
		public override byte[] StorageGetDataBuffer(int fid, string name, bool onlyQuickAccess)
		{
		    int mappedFid;
			// mappedFid is the fake fid keying this part's cache; it is handed to the storage
			// logic and used when generated chunks are written back to the cache.
			_fidMap.TryGetByFirst(fid, out mappedFid);
			var currentFid = GetCurrentFid(fid).Id;
			// Only ids below -1 end the read with null; -1 and above continue to the chunk
			// dispatch.
			if (currentFid < -1)
				return null;
			Log.WriteSuperVerbose(string.Format("Getting data chunk: {0}, fid: {1}", name, fid));
			switch (name)
			{
				case TableList.MasterDataFieldNames.SuperpinInfo:
					// When a usable pin list can be read (cache first, then database), the
					// superpin chunk is cached as an empty chunk and null is returned; only
					// without a pin list is the superpin chunk built by pin logic in superpin
					// mode.
					if(StorageLogicBase.IsDataBufferOK(GetDataBuffer(fid, TableList.MasterDataFieldNames.PinList, onlyQuickAccess)))
					{
						SaveDataBuffer(mappedFid, name, StorageLogicBase.GetEmptyChunk(), onlyQuickAccess);//superpin_info is empty chunk
						return null;
					}
					return GetPinStorageLogic(currentFid, true).GetChunk(this, fid, name, onlyQuickAccess, currentFid, mappedFid, _connection);

				// These structure chunks bypass storage logic and are read from the cache first,
				// then from the database.
				case TableList.MasterDataFieldNames.MainStructNodes:
				case TableList.MasterDataFieldNames.MainStructGeometries:
				case TableList.MasterDataFieldNames.NewSerFlag:
				case TableList.MasterDataFieldNames.MainStruct:
					return GetDataBuffer( fid, name, onlyQuickAccess );
				case TableList.MasterDataFieldNames.CableStructure:
					return new StorageLogicForCable().GetChunk(this, fid, name, onlyQuickAccess, currentFid, mappedFid, _connection);
				case TableList.MasterDataFieldNames.PinList:
					// Pin lists use logic chosen from the part's CPM category and product group,
					// in non-superpin mode.
					return GetPinStorageLogic(currentFid).GetChunk(this, fid, name, onlyQuickAccess, currentFid, mappedFid, _connection);
				case TableList.MasterDataFieldNames.Assembliescompositions:
					return new StorageLogicForAssembly().GetChunk(this, fid, name, onlyQuickAccess, currentFid, mappedFid, _connection);
				case TableList.MasterDataFieldNames.Imported3DFlag:
					return StorageGetImported3DFlag(fid, mappedFid, currentFid, name, onlyQuickAccess);
                case TableList.MasterDataFieldNames.AttachedDoc:
                    // The result merges documents stored in the chunk itself with linked documents
                    // read from the CPM part and grid tables, then serializes the merged list in
                    // binary form.
                    var output = new AttachedDocInfoList();
                    var buffer = base.StorageGetDataBuffer(fid, name, onlyQuickAccess);
                    if (buffer != null)
                    {
                        using (var ms = new FlexMemoryStream())
                        {
                            ms.Write(buffer, 0, buffer.Length);
                            ms.Position = 0;
                            output.AddRange(Serializer.Deserialize<AttachedDocInfoList>(ms, SerializeFormat.Binary, false));
                        }
                    }
                    // P8 documents are appended after those from the chunk; each read gives them
                    // fresh Guid ids, so their ids differ between reads.
                    output.AddRange(StorageGetP8AttachedDocs(fid));
                    byte[] data;
                    using(var ms = new MemoryStream())
                    {
                        Serializer.Serialize(ms, output, SerializeFormat.Binary);
                        data = ms.GetBuffer();
                    }
                    return data;
				default:
                    // default for unknown chunks
				    return base.StorageGetDataBuffer(fid, name, onlyQuickAccess);
			}
		}

        /// <summary>
        /// Decides the Imported3DFlag chunk. A part that already has external node structure is
        /// treated as imported; otherwise a missing flag triggers one geometry creation attempt
        /// through the category's storage logic.
        /// </summary>
        private byte[] StorageGetImported3DFlag(int fid, int fakeFid, int currentFid, string name, bool onlyQuickAccess)
        {
            //we must check NodesStructure if the part is imported and only after it the flag chunk
            var externalNodeStructure = GetDataBuffer(fid, TableList.MasterDataFieldNames.MainStructNodes, false);
            // Any non-empty node structure records MaybeAlreadyImported (unless a status is
            // already set), caches an empty flag chunk under the fake fid and returns an empty
            // chunk without reading the stored flag.
            if (externalNodeStructure?.Length > 0)
            {
                SetImportStatus(currentFid, GeometryImportStatus.MaybeAlreadyImported);
                SaveDataBuffer(fakeFid, name, StorageLogicBase.GetEmptyChunk(), onlyQuickAccess);
                return StorageLogicBase.GetEmptyChunk();
            }

            var importFlag = base.StorageGetDataBuffer(fid, name, onlyQuickAccess);
            // Only a missing or empty stored flag leads to an import attempt; a non-empty stored
            // flag is returned as it is.
            if (importFlag == null || importFlag.Length == 0)
            {
                //fallback if the chunk IS absent
                var storage = GetGeometryStorageLogic(currentFid);
                // Only connector-group, wire terminal and part-group categories give a storage
                // logic; for any other category no attempt is made and no status is recorded.
                if (storage != null)
                {
                    var externalDrawingGeometryResult = storage.CreateGeometry(this, _connection, currentFid, fakeFid, currentFid);
                    // The flag is cached for any result other than NotTried, so a Failed attempt
                    // still caches it, while StorageSaveImmediately refuses to save a flag whose
                    // status is Failed.
                    SetImportStatus(currentFid, externalDrawingGeometryResult);
                    if (externalDrawingGeometryResult != GeometryImportStatus.NotTried)
                    {
                        SaveDataBuffer(fakeFid, name, StorageLogicBase.GetEmptyChunk(), onlyQuickAccess);
                    }
                }
            }
            // The returned buffer is the one read before any attempt, so a part imported during
            // this call still yields null or empty here.
            return importFlag;
        }

	    /// <summary>
        /// Get P8 AttachedDocuments
        /// </summary>
        /// <param name="fid"></param>
        public AttachedDocInfoList StorageGetP8AttachedDocs(int fid)
        {
            var documents = new AttachedDocInfoList();
            // The serializable transaction is committed on both exits, though this method only
            // reads.
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                //we need part id

                var row = new Select
                {
                    Top = 1,
                    Columns = new List<string> { Hpd.Mapping.CpmPartId.Column },
                    From = Hpd.Mapping.TableName,
                    Where = Hpd.Mapping.Guid == _fidGuidVerDictionary[fid].GUID
                }.GetRow(transaction);

                if (row == null)
                {
                    transaction.Commit();
                    return documents;
                }
                var partId = (int)row[Hpd.Mapping.CpmPartId];

                //external document
                row = new Select
                {
                    Top = 1,
                    From = Cpm.Part.TableName,
                    Columns = new List<string>
                    {
                        Cpm.Part.ExternalDocument1.Column,
                        Cpm.Part.ExternalDocument2.Column,
                        Cpm.Part.ExternalDocument3.Column,
                    },
                    Where = Cpm.Part.Id == partId
                }.GetRow(transaction);
                if (row != null)
                {
                    // The three external-document columns are read in order 1 to 3, and null or
                    // empty ones are skipped, so list order follows the columns.
                    AddExtDoc(row[Cpm.Part.ExternalDocument1]);
                    AddExtDoc(row[Cpm.Part.ExternalDocument2]);
                    AddExtDoc(row[Cpm.Part.ExternalDocument3]);
                }

                //grid values
                new Select
                {
                    // The query takes at most 20 grid rows of the part by part id alone; with
                    // AddExtDoc's own cap the whole list never exceeds 20 documents.
                    Top = AttachedDocumentsMaxCount,
                    From = Cpm.Grid.TableName,
                    Columns = new List<string>
                    {
                        Cpm.Grid.TextVal.Column
                    },
                    Where = Cpm.Grid.PartId == partId
                }.GetRows(transaction).WhereNotNull().ForEach(r => AddExtDoc(r[Cpm.Grid.TextVal]));
                transaction.Commit();
            }

            return documents;

            // Parses one stored value into a linked document and appends it, unless the list
            // already holds the maximum count.
            void AddExtDoc(object data)
            {
                if (documents.Count >= AttachedDocumentsMaxCount)
                {
                    return;
                }
                if (data == null || data is DBNull)
                {
                    return;
                }
                var strData = data.ToString();
                if (strData.IsEmpty())
                {
                    return;
                }
                // The text before the first newline is the URL and the rest is the description:
                // "docs/a.pdf\nWiring plan" gives Url "docs/a.pdf" and description "Wiring plan",
                // and a value without a newline becomes a URL with an empty description.
                var linkEnd = strData.IndexOf("\n", StringComparison.InvariantCulture);
                string url, description;
                if (linkEnd != -1)
                {
                    url = strData.Substring(0, linkEnd);
                    description = strData.Substring(linkEnd + 1);
                }
                else
                {
                    url = strData;
                    description = string.Empty;
                }
                // The description is split into languages on ';'; the displayed Description is the
                // current-language value, or empty when there is none.
                var multiLang = new MultiLangString(description, ';');

                documents.Add(new AttachedDocInfo
                {
                    Id = Guid.NewGuid(),
                    IsLinked = true,
                    Url = url,
                    Extension = IOTools.GetExtensionSafe(url),
                    Description = multiLang.GetCurrent() ?? string.Empty,
                    DescriptionMultiLang = multiLang
                });
            }
        }

        /// <summary>
        /// Picks a storage logic able to create imported geometry, based on the part's CPM
        /// category.
        /// </summary>
        private IStorageLogicWithImportableGeometry GetGeometryStorageLogic(int currentFid, bool isSuperPin = false)
        {
            var category = GetCategoryFromCpm( currentFid, _connection, out MappingInfoRecord mir);
            // Connector-group categories and wire terminals use pin storage logic and part-group
            // categories use StorageLogicForParts. Special components, leading parts and every
            // other category yield null, which StorageGetImported3DFlag treats as no import
            // attempt.
            if (category.IsInConnectorGroup() || category == CategoryType.wireterminal)
            {
                return GetPinStorageLogic(currentFid, isSuperPin);
            }
            if (category.IsInPartGroup())
            {
                return new StorageLogicForParts();
            }
            if (category.IsInSpecialComponentGroup())
            {
                return null;
            }
            if (category.IsInLeadingPartGroup())
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Assigns default function definitions.
        /// </summary>
        /// <param name="pinInfos">The pin infos.</param>
        /// <param name="category">The category.</param>
        /// <param name="gender">The gender.</param>
        /// <param name="connObjProductGroup">The conn object product group.</param>
        public static void AssignDefaultFunctionDefinitions(IEnumerable<PinInfo> pinInfos, CategoryType category, Gender gender = Gender.Default, ProductGroups connObjProductGroup = ProductGroups.Default)
        {
            // The category and product group choose the logic class, and that class decides how
            // the pins are grouped.
            var storageLogic = GetPinStorageLogic(category, connObjProductGroup);
            var groupedPins = storageLogic.GetGroupedPins(pinInfos);
			
			int rowOrder = 0; 
            foreach (var currentPinGroup in groupedPins)
            {
                // The gender is turned into a function definition id through GenderConversion; the
                // lookup gives the same result for every group.
                GenderQuerrySupport.GenderConversion.TryGetByFirst(gender, out var funcDefId);
                // The size asked for is the total number of connection point designations in the
                // group, not the pin count: two pins with 2 and 3 designations ask for a
                // definition of size 5.
                var noOfPins = currentPinGroup.Sum(pinInfo => pinInfo.ConnectionPointDesignations.Count);
                var defaultFunctionDefinition = storageLogic.GetDefaultFunctionDefinition(noOfPins, Convert.ToInt32(funcDefId));
                // A null definition ends the whole method; earlier groups keep their assigned
                // values, while this group and later ones are left unchanged.
                if (defaultFunctionDefinition == null)
                {
                    //the configuration file is somehow broken..
                    return;
                }
                PinType pinType = defaultFunctionDefinition.GetPinTypeForNamingFromCategory();

				// rowOrder is the group index and pinOrder restarts at 0 in each group: groups of
				// 3 and 2 pins give row orders 0,0,0,1,1 and pin orders 0,1,2,0,1.
				int pinOrder = 0;
                foreach (var pinInfo in currentPinGroup) //THE SAME FD and CONNTYPE for all it
                {
                    pinInfo.FunctionDefinitionCategory = defaultFunctionDefinition.Category;
                    pinInfo.FunctionDefinitionGroup = defaultFunctionDefinition.Group;
                    pinInfo.FunctionDefinitionId = defaultFunctionDefinition.Id;
                    pinInfo.FunctionDefinitionRowOrder = rowOrder;
					pinInfo.FunctionDefinitionPinOrder = pinOrder++;

                    pinInfo.PinType = pinType;
                }
				rowOrder++;
            }
        }

	    /// <summary>
	    /// Gets the default function definition.
	    /// </summary>
	    /// <param name="category">The category.</param>
	    /// <param name="cpdCount">The number of connection point designations.</param>
	    /// <param name="gender">The gender.</param>
	    /// <param name="connObjProductGroup">The conn object product group.</param>
	    public static FunctionDefinition GetDefaultFunctionDefinition(CategoryType category, int cpdCount, Gender gender, ProductGroups connObjProductGroup = ProductGroups.Default)
        {
            // Same lookup as AssignDefaultFunctionDefinitions, but for a single given size and
            // without grouping pins.
            var storageLogic = GetPinStorageLogic(category, connObjProductGroup);
            GenderQuerrySupport.GenderConversion.TryGetByFirst(gender, out var funcDefId);
            return storageLogic.GetDefaultFunctionDefinition(cpdCount, Convert.ToInt32(funcDefId));
        }

        /// <summary>
        /// Gets the grouped pins.
        /// </summary>
        /// <param name="pinInfos">The pin infos.</param>
        /// <param name="category">The category.</param>
        /// <param name="connObjProductGroup">The conn object product group.</param>
        /// <returns>
        /// IEnumerable of grouped pin infos in IGroupings (see Linq documentation).
        /// </returns>
        public static IEnumerable<IGrouping<PinInfoGroupingKey, PinInfo>> GetGroupedPins(IEnumerable<PinInfo> pinInfos, CategoryType category, ProductGroups connObjProductGroup = ProductGroups.Default)
        {
            var storageLogic = GetPinStorageLogic(category, connObjProductGroup);
            return storageLogic.GetGroupedPins(pinInfos);
        }

        private StorageLogicForConnector GetPinStorageLogic(int currentFid, bool isSuperPin = false)
        {
            // Category and product group come from the part's CPM record. Without a record the
            // product group is Default and the category is none, which the switch below sends to
            // the default connector logic.
            var category = GetCategoryFromCpm(currentFid, _connection, out MappingInfoRecord mir);
            return GetPinStorageLogic(category, mir?.PartType.ProductGroup ?? ProductGroups.Default, isSuperPin);
        }

        /// <summary>
        /// Gets the pin storage logic.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="connObjProductGroup">The conn object product group.</param>
        /// <param name="isSuperPin">if set to <c>true</c> [is super pin].</param>
        /// <returns>
        /// StorageLogic that suits the finded category/connobjproductgroup.
        /// </returns>
        public static StorageLogicForConnector GetPinStorageLogic(CategoryType category, ProductGroups connObjProductGroup, bool isSuperPin = false)
        {
            StorageLogicForConnector storageLogic;
            // Each call builds a new logic object. isSuperPin reaches terminal, sensor/switch,
            // relay, signal device, connectable object and default connector logic, while splice,
            // simple components, fuse and wire terminal ignore it.
            switch (category)
            {
                case CategoryType.splice:
                    storageLogic = new StorageLogicForSplice();
                    break;

                case CategoryType.fixingplate:
                case CategoryType.shieldingplate:
                case CategoryType.distributionobject:
                    storageLogic = new StorageLogicForSimpleComponent(category);
                    break;

                case CategoryType.fuse:
                    storageLogic = new StorageLogicForFuse();
                    break;
               
                case CategoryType.terminal:
                    storageLogic = new StorageLogicForTerminal(isSuperPin);
                    break;

                case CategoryType.wireterminal:
                    storageLogic = new StorageLogicForWireTerminal();
                    break;

                case CategoryType.sensorswitchesandpushbuttons:
                    storageLogic = new StorageLogicForSensorSwitchAndPushButton(isSuperPin);
                    break;

                case CategoryType.relaysandcontactors:
                    storageLogic = new StorageLogicForRelayContactor(isSuperPin);
                    break;

                case CategoryType.signalconversiondevices:
                    storageLogic = new StorageLogicForSignalDevice(isSuperPin);
                    break;


                // Identify special conn object pin handling
                case CategoryType.connectableobject:
                    // The product group matters only for connectable objects: motors and
                    // generators and PLCs get their own logic, and every other group gets the
                    // generic connectable object logic.
                    switch (connObjProductGroup)
                    {
                        // Motors or pin identification who needs a special orientation for the symbol to draw in the schematic
                        case ProductGroups.progmotorsgenerators: 
                            storageLogic = new StorageLogicForMotors( isSuperPin );
                            break;

                        // PLC pin identification
                        case ProductGroups.cmpplcs:
                            storageLogic = new StorageLogicForPlc(isSuperPin);
                            break;

                        default:
                            storageLogic = new StorageLogicForConnectableObject(isSuperPin);
                            break;
                    }
                    break;

                default:
                    // Any other category, including none, falls back to the plain connector logic.
                    storageLogic = new StorageLogicForConnector(isSuperPin);
                    break;
            }
            return storageLogic;
        }

        /// <summary>
        /// Stores the data in the buffer into the database to the appropriate table and row according to the fid and the name.
        /// </summary>
        /// <param name="fid">The fid.</param>
        /// <param name="name">The name.</param>
        /// <param name="data">The data buffer.</param>
        /// <param name="fastAccess">if set to <c>true</c> [fast access] - it loads only the chunks of the part that are sufficient for drawing.</param>
        public override void StorageSaveImmediately(int fid, string name, byte[] data, bool fastAccess)
        {
            // Parts known to the base storage are saved to the database; for any other fid the
            // data goes only to a cache keyed by that fid itself.
            if (IsFidExisting(fid))
            {
                int currentFid = GetCurrentFid(fid).Id;
                // A temporary id below -1 is replaced through ChangeTemporaryPartId before any
                // chunk logic runs, so the storage logic receives the id it returns.
                if (currentFid < -1)
                {
                    currentFid = ChangeTemporaryPartId(fid);
                }
                switch (name)
                {
                    case TableList.MasterDataFieldNames.SuperpinInfo:
                    case TableList.MasterDataFieldNames.PinList:
                        // Pin list and superpin chunks share the pin logic, in superpin mode only
                        // for SuperpinInfo; data is passed by ref, so the logic can replace the
                        // bytes that the base then saves.
                        GetPinStorageLogic(currentFid, name == TableList.MasterDataFieldNames.SuperpinInfo).SavePart( this, fid, ref data, fastAccess, currentFid, _connection );
                        break;
                    case TableList.MasterDataFieldNames.CableStructure:
                        new StorageLogicForCable().SavePart(this, fid, ref data, fastAccess, currentFid, _connection);
                        break;
                    case TableList.MasterDataFieldNames.Assembliescompositions:
                        new StorageLogicForAssembly().SavePart(this, fid, ref data, fastAccess, currentFid, _connection);
                        break;
                    case TableList.MasterDataFieldNames.Imported3DFlag:
                        // The status is looked up by the current id, under which it is stored;
                        // the flag is not saved when no import was tried or when the import
                        // failed.
                        if(GetImportStatus(currentFid) == GeometryImportStatus.NotTried || GetImportStatus(currentFid) == GeometryImportStatus.Failed)
                        {
                            return; //don not save the flag !
                        }
                        // For any other status an empty chunk replaces the given bytes, so the
                        // flag's presence, not its content, marks the import.
                        data = StorageLogicBase.GetEmptyChunk();
                        break;
                    case TableList.MasterDataFieldNames.AttachedDoc:
                        // Linked documents go to the CPM tables and only unlinked ones stay in the
                        // saved chunk; a null buffer still runs the P8 save with an empty list,
                        // which clears the part's document columns and grid rows.
                        var documents = new AttachedDocInfoList();
                        //though save needs to have values
                        if (data != null)
                        {
                            using (var ms = new FlexMemoryStream())
                            {
                                ms.Write(data, 0, data.Length);
                                ms.Position = 0;
                                documents.AddRange(Serializer.Deserialize<AttachedDocInfoList>(ms, SerializeFormat.Binary, false));
                            }
                        }
                        documents = StorageSaveP8AttachedDocuments(documents, fid);
                        using(var ms = new MemoryStream())
                        {
                            Serializer.Serialize(ms, documents, SerializeFormat.Binary);
                            data = ms.GetBuffer();
                        }
                        break;
                }
                // Every name reaches the base save, including names without a case above, which
                // are saved unchanged.
                base.StorageSaveImmediately(fid, name, data, fastAccess);
                RemoveCache(fid, name);// if the data is set in the database directly, it is no sense in caching them.
            }
            else
            {
                MasterDataCache currentChunk;
                // When no cache exists for this fid, the write is dropped without error.
                if (_chunks.TryGetValue(fid, out currentChunk))
                {
                    currentChunk.Write(name, data, fastAccess);
                }
            }
        }

        public AttachedDocInfoList StorageSaveP8AttachedDocuments(AttachedDocInfoList documents, int fid)
        {

            //split into first three saved into cpm and rest saved into grid
            var linked = documents.Where(doc => doc.IsLinked).ToList();
            // Only linked documents are written to the P8 tables; the unlinked ones are returned
            // to become the chunk content.
            var unlinked = documents.Where(doc => !doc.IsLinked).ToList();
            // Each linked document's Description is copied into the current-language entry of its
            // multi-language description, which is created when missing, so edits to Description
            // are what get stored.
            linked.ForEach(doc =>
            {
                if (doc.DescriptionMultiLang == null)
                {
                    doc.DescriptionMultiLang = new MultiLangString();
                }
                doc.DescriptionMultiLang.SetCurrent(doc.Description);
            });

            //get values
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                //PartId
                var row = new Select
                {
                    Top = 1,
                    Columns = new List<string> { Hpd.Mapping.CpmPartId.Column },
                    From = Hpd.Mapping.TableName,
                    Where = Hpd.Mapping.Guid == _fidGuidVerDictionary[fid].GUID
                }.GetRow(transaction);
                // Unlike reading, a missing mapping row throws here, and the transaction ends
                // uncommitted.
                if (row == null)
                {
                    throw new Exception("Unable to get P8 part id from database");
                }
                var partId = (int)row[Hpd.Mapping.CpmPartId];

                // All three columns start as null, so documents removed since the last save are
                // cleared; the loop then fills them with the first three linked documents in
                // order.
                var update = new SqlData
                {
                    { Cpm.Part.ExternalDocument1, null },
                    { Cpm.Part.ExternalDocument2, null },
                    { Cpm.Part.ExternalDocument3, null }
                };

                for (var i = 0; i < linked.Count && i < 3; i++)
                {
                    var doc = linked[i];
                    var column = i == 0 ? Cpm.Part.ExternalDocument1 : i == 1 ? Cpm.Part.ExternalDocument2 : Cpm.Part.ExternalDocument3;
                    // Stored format: translated URL, a newline, then the description in P8
                    // multi-language form, which AddExtDoc parses back on reading.
                    update[column] = doc.UrlTranslated + "\n" + doc.DescriptionMultiLang.ToP8String();
                }

                //update cpm
                new Update(Cpm.Part.TableName, update)
                {
                    Where = Cpm.Part.Id == partId
                }.Execute(transaction);

                //delete grid documents
                new Delete(Cpm.Grid.TableName)
                {
                    // Every grid row of the part is deleted, whatever its property id, before the
                    // remaining linked documents are inserted.
                    Where = Cpm.Grid.PartId == partId
                }.Execute(transaction);

                var propertyId = AttachedDocumentsP8PropertyId;
                // Linked documents 4 to 20 become grid rows with index 0 and property ids counting
                // up from 22235. With 25 linked documents, 3 go to columns, 17 to rows 22235 to
                // 22251, and the last 5 are not stored.
                foreach (var doc in linked.Skip(3).Take(AttachedDocumentsMaxCount - 3))
                {
                    var textVal = doc.UrlTranslated + "\n" + doc.DescriptionMultiLang.ToP8String();
                    new Insert(Cpm.Grid.TableName, new SqlData
                    {
                        { Cpm.Grid.PartId, partId },
                        { Cpm.Grid.PropertyId, propertyId++},
                        { Cpm.Grid.PropertyIndex, 0 },
                        { Cpm.Grid.TextVal, textVal } 
                    }).Execute(transaction);
                }

                transaction.Commit();
            }
            // A new list of the unlinked documents only is returned; linked ones are now held by
            // the P8 tables.
            return new AttachedDocInfoList(unlinked);
        }

        /// <summary>
        /// Gets all parts from database.
        /// </summary>
        /// <param name="fid">The fid.</param>
        /// <param name="fastAccess">if set to <c>true</c> [fast access] - it loads only the chunks of the part that are sufficient for drawing.</param>
        public override List<string> StorageGetAllParts(int fid, bool fastAccess)
        {
            List<string> chunks = new List<string>();
            // Fast access returns no chunk names at all.
            if (fastAccess)
            {
                return chunks;
            }
            // For a part not in the database the fid itself is the cache key; for one in the
            // database the key is the mapped fake fid and database chunk names are listed first.
            int mappedFid = fid;
            if (IsFidExisting(fid))
            {
                _fidMap.TryGetByFirst(fid, out mappedFid);
                chunks = base.StorageGetAllParts(fid, fastAccess);
            }

            if (_chunks.TryGetValue(mappedFid, out var currentChunk))
            {
                var chunkNames = currentChunk.GetFlexHeaderEntries(fastAccess)?.ToList();
                if (chunkNames?.Any() == true)
                {
                    // Cached names are added only when not already listed from the database, so
                    // such a name appears once.
                    var chunkLookup = chunks.ToLookup(n => n);
                    foreach (var entry in chunkNames)
                    {
                        if (!chunkLookup.Contains(entry.Key))
                        {
                            chunks.Add(entry.Key);
                        }
                    }
                }
            }
            // The final order comes from each name's GetMasterDataCopyOrder, regardless of whether
            // it came from the database or the cache.
            return chunks.OrderBy(ch => ch.GetMasterDataCopyOrder()).ToList();
        }

        /// <summary>
        /// Fills the flex memory with all chunks of the part.
        /// </summary>
        /// <param name="fid">The fid.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="index">The index.</param>
        public override void StorageFillAllChunks(int fid, out FlexMemoryStream buffer, out Dictionary<string, PositionInfo> index)
        {
            MasterDataCache currentChunk;
            int mappedFid;

            int memoryPosition = 0;
            if (IsFidExisting(fid))
            {
                base.StorageFillAllChunks(fid, out buffer, out index);
                // Without a cache for this fid, the base result is returned as it is.
                if (!GetCache(fid, out mappedFid, out currentChunk))
                {
                    return; //the simplest situation ... no cache so everything saved in database....:)
                }
                // memoryPosition is offset to the index region in the buffer
                memoryPosition = (int)buffer.Position;

                //chunks in cache
                foreach (var entry in currentChunk.GetFlexHeaderEntries(false))
                {
                    // Names already in the index filled by the base are skipped; the others are
                    // appended through MemoryHelper.AddNewChunk, which advances memoryPosition for
                    // the next chunk.
                    if (index.ContainsKey(entry.Key))
                    {
                        continue;
                    }
                    var name = entry.Key;
                    var chunkBuffer = currentChunk.ReadChunk(name);
                    MemoryHelper.AddNewChunk(name, chunkBuffer, ref buffer, ref index, ref memoryPosition);
                }
            }
            else
            {
                //new part
                buffer = new FlexMemoryStream();
                // For a part not in the database, buffer and index are built only from the cache
                // keyed by this fid; if none exists an assertion fires and the empty buffer and
                // index are returned.
                index = new Dictionary<string, PositionInfo>();

                if (!_chunks.TryGetValue(fid, out currentChunk))
                {
                    RedPillMod.Assert(false, "jane.doe", "For fake fid should be dictionary initialized!");
                    return;
                }

                foreach (var entry in currentChunk.GetFlexHeaderEntries(false))
                {
                    var name = entry.Key;
                    var chunkBuffer = currentChunk.ReadChunk(name);
                    MemoryHelper.AddNewChunk(name, chunkBuffer, ref buffer, ref index, ref memoryPosition);
                }
            }
        }

        /// <summary>
        /// Determines whether [is external drawing geometry imported] [the specified fid].
        /// </summary>
        /// <param name="fid">The fid.</param>
        public bool StorageIs3DGeometryImported(int fid)
		{
            // The part counts as imported whenever reading the Imported3DFlag chunk gives a
            // non-null buffer.
            return StorageGetDataBuffer(fid, TableList.MasterDataFieldNames.Imported3DFlag) != null;
		}

        protected override byte[] GetChunkBytes(int fid, string name, SqlData record)
        {
            // Whenever the real fid has a cache holding this chunk name, the cached bytes take
            // precedence over the bytes in the database record.
            return GetDataBufferFromCache(fid, name) ?? base.GetChunkBytes(fid, name, record);
        }

        internal byte[] GetDataBuffer(int fid, string name, bool onlyQuickAccess)
        {
            // Same cache-first precedence for direct reads; only when the cache has nothing is the
            // base storage asked.
            return GetDataBufferFromCache(fid, name) ?? base.StorageGetDataBuffer(fid, name, onlyQuickAccess);
        }

        internal byte[] GetDataBufferFromCache(int fid, string name)
        {
            // Expects a real fid; a fake or unopened fid yields null. The indexer relies on a
            // mapping always having a cache, as CreateChunkCache and StorageClose keep them.
            if(_fidMap.TryGetByFirst(fid, out int mappedFid)) 
            {
                return _chunks[mappedFid].ReadChunk(name);
            }
            return null;
        }

        internal void SaveDataBuffer(int fakeFid, string name, byte[] buffer, bool onlyQuickAccess)
        {
            // Expects a fake fid; if no cache is stored under it, the dictionary indexer throws
            // KeyNotFoundException.
            _chunks[fakeFid].Write(name, buffer, onlyQuickAccess);
        }

        internal int CreateChunkCache(int fid)
        {
            int fakeFid = GetFidId();
            // The check looks up the real fid in the mapping, since the cache is stored under
            // the temporary id.
            if (!_fidMap.TryGetByFirst(fid, out int existingFakeFid))
            {
                _chunks.Add(fakeFid, new MasterDataCache());
                _fidMap.Add(fid, fakeFid);
            }
            else
            {
                fakeFid = existingFakeFid;
            }
            return fakeFid;
        }

        private bool GetCache(int realFid, out int mappedFid, out MasterDataCache cache)
        {
            mappedFid = -1;
            cache = null;
            // Resolves a real fid to its cache in two steps, real to fake fid and then fake fid to
            // cache; a miss in either step returns false with cache null.
            if (!_fidMap.TryGetByFirst(realFid, out int cacheFid))
            {
                return false;
            }
            if (!_chunks.TryGetValue(cacheFid, out cache))
            {
                return false;
            }
            return true;
        }

        private void RemoveCache(int realFid, string name)
        {
            int mappedFid = -1;
            MasterDataCache cache = null;
            // With no cache for the part nothing is done; otherwise only the named chunk is
            // dropped from it.
            if (!GetCache(realFid, out mappedFid, out cache))
            {
                return;
            }
            cache.RemoveChunk(name);
        }
        internal MappingLinkData DeserializeMappingLinkData(int fid, bool onlyQuickAccess)
        {
            // FtMap is read cache first. A missing chunk or a null result gives a new empty
            // MappingLinkData, so callers never receive null.
            var dataBuffer = GetDataBuffer(fid, TableList.MasterDataFieldNames.FtMap, onlyQuickAccess);
            MappingLinkData result = null;
            if (dataBuffer != null)
            {
                result = (MappingLinkData)FileManager.DeserializeObject(dataBuffer);
            }

            return result ?? new MappingLinkData();
        }

        private CategoryType GetCategoryFromCpm(int currentFid, Connection connection, out MappingInfoRecord mir )
        {
            // Each call runs GetIdentifiers in its own serializable transaction; with no record
            // the category is none and the transaction is left uncommitted.
            using (var transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
				mir = StorageLogicBase.GetIdentifiers(transaction, currentFid);
                if (mir == null)
                {
                    return CategoryType.none;
                }

                transaction.Commit();
                return mir.CategoryType;
            }
        }

		private void SetImportStatus(int currentFid, GeometryImportStatus importStatus)
		{
			// First status wins, and later calls for the same fid are ignored until
			// RemoveCachedValues clears the entry; MaybeAlreadyImported recorded from node
			// structure is therefore not replaced by a later CreateGeometry result.
			if(!_importStatuses.ContainsKey(currentFid))
			{
				_importStatuses[currentFid] = importStatus;
			}
		}

        public bool IsChunkCached(int fid, string name)
        {
            // Either id kind is accepted: a real fid is looked up through the mapping first, then
            // the fid is tried directly as a cache key, as for parts not in the database.
            if (GetDataBufferFromCache(fid, name) != null)
            {
                return true;
            }
            return _chunks.ContainsKey(fid) && _chunks[fid].ReadChunk(name) != null;
        }

        public bool IsChunkInPermanentStorage(int fid, string name)
        {
            // An fid that directly keys a cache, as for parts not in the database, is never
            // reported as stored; otherwise any data from the base read counts.
            if(_chunks.ContainsKey(fid))
            {
                return false;
            }
            return base.StorageGetDataBuffer(fid, name, false) != null;
        }

        public int FidToFakeFid(int fid)
        {
            if (_fidMap != null)
            {
                int result = FidNotFound;
                // Looks up the fake fid for a real fid through the mapping, returning FidNotFound
                // when there is none; FakeFidToFid does the reverse lookup.
                if (_fidMap.TryGetByFirst(fid, out result))
                {
                    return result;
                }
            }
            return FidNotFound;
        }

        public int FakeFidToFid(int fakeFid)
        {
            if (_fidMap != null)
            {
                int result = FidNotFound;
                if (_fidMap.TryGetBySecond(fakeFid, out result))
                {
                    return result;
                }
            }
            return FidNotFound;
        }

        public int FidNotFound
        {
            get
            {
                // int.MinValue is the not-found value here, distinct from the -1 that
                // GetCurrentFid returns for an unknown GUID.
                return int.MinValue;
            }
        }

        public GUIDVer GetGuidVerFromFid(int fid)
        {
            GUIDVer guidVer;
            // An unknown fid gives GUIDVer.Empty here, while the attached-document queries index
            // the same dictionary directly.
            if (_fidGuidVerDictionary.TryGetValue(fid, out guidVer))
            {
                return guidVer;
            }
            return GUIDVer.Empty;
        }
    }
}
