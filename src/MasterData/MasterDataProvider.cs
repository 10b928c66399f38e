/*
 * Reads and writes parts, accessory lists, materials and patterns in a SQL Server database that
 * holds two table groups, Hpd and Cpm, joined through mapping tables keyed by part GUID. Connect
 * must run before anything else: it checks permissions and the Cpm schema, creates or
 * version-checks the Hpd tables, builds the storage, processor container and category processor,
 * and then runs cleanup, the version upgrade and a final table check. Most public methods open
 * their own serializable transaction on ActiveConnection, pass part or accessory-list work to the
 * Processors container according to the category type, and commit before returning. Materials and
 * patterns are stored as serialized chunks in Hpd data rows, and each material bitmap is kept as
 * its own chunk that is read lazily. Upgrades move the stored library version forward through
 * ordered low-level steps and then re-save part data through an IDataUpgradeManager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.LrsSystem;
using QUADATO.Harness.Common.Persistence.Serialization;
using QUADATO.Harness.Common.Plugins;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Constants;
using QUADATO.Harness.Core.Controls;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Lampy;
using QUADATO.Harness.Core.MultiLanguage;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.Exceptions;
using QUADATO.Harness.StdProviders.MasterData.Processors;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SQL;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;

namespace QUADATO.Harness.StdProviders.MasterData
{
    /// <summary>
    /// MasterData implementation for generic parts
    /// </summary>
    public class MasterDataProvider : ILibraryProvider, ILibraryProviderRead, IDisposable, IPluginDescriptor,
        ICurrencyProvider, ILibraryCompressable, ICachedStorage, ITransactionProvider, ILibraryProviderWithCache,
        IProviderWithInternalCopy
    {
        /// <summary>
        /// Unit value for a link whose Count is a number of accessory entries rather than a
        /// measured amount. The 9016 link import and LinkItem.CloneAsSingleEntry split such links
        /// into single entries and later regroup them by count.
        /// </summary>
        private const int LinkUnitAccessories = -1;

        /// <summary>
        /// Created only in Upgrade when an upgrade is flagged. UpgradeVersion, HighLevelUpgrade,
        /// GetParts(List) and ChangeNamesOfLinks report progress through it, so they depend on
        /// Upgrade having set it first.
        /// </summary>
        private UpgradeLibraryForm _upgradeForm;
        /// <summary>
        /// Set to true only at the very end of Connect. IsConnected later overwrites it with the
        /// result of its online test.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// _storage, _proxyStorage and _catProcessor stay null until Connect or DatabaseCleanup
        /// builds them. StorageRead, IsChunkCached, IsChunkInPermanentStorage and GetCategories
        /// dereference them, so they need a connected provider.
        /// </summary>
        private MasterDataStorage _storage;
        private MasterDataProxyStorage _proxyStorage;
        private MasterDataCategories _catProcessor;
        /// <summary>
        /// Built in the constructor with GetQueryInstance as its factory, so it exists before
        /// Connect. The factory reads Processors, ActiveConnection and CategoryTreeLevels each time
        /// it is called, not when the manager is built.
        /// </summary>
        private readonly QueryManager _queryManager;

        #region Plugin Common

        /// <summary>
        /// Public constant so other code can identify this provider without an instance; PluginName
        /// returns the same value.
        /// </summary>
        public const string PluginNameInternal = @"LibrarySystem.MasterData.Internal";
        public string PluginName { get { return PluginNameInternal; } }
        public string PluginDescription { get { return Singleton<LRS>.Instance["Core", "MasterData_Library", "MasterData_Library"]; } }
        public int PluginVersion { get { return 1; } }

        public MasterDataProvider()
        {
            _queryManager = new QueryManager(GetQueryInstance);
        }

        #endregion

        /// <summary>
        /// Gets the currency units which are not backed by the library system by default.
        /// </summary>
        public List<Unit> GetCurrencyUnits()
        {
            // Reads the whole Cpm option table into a name-to-value map inside one transaction. A
            // duplicate option name makes ToDictionary throw, and the transaction is then disposed
            // without commit.
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var options = new Select{From = Cpm.Option.TableName}
                    .GetRecords(transaction)
                    .ToDictionary(optionRecord => (string)optionRecord[Cpm.Option.Name], optionRecord => optionRecord[Cpm.Option.Value]);

                string currency1 = options.GetString(Cpm.OptionsNames.Currency1);
                string currency2 = options.GetString(Cpm.OptionsNames.Currency2);

                var unitClass = UNIT_CLASS.CURRENCY.ToUnitClass();
                var units = new List<Unit>();
                // The second currency is only tried after the first one resolves. If currency1 is
                // A and currency2 is B and both resolve, the result is [A, B]. If currency1 is
                // empty or does not resolve, the result is only the default currency unit from the
                // settings, and currency2 is not looked at.
                if (!currency1.IsNullOrEmpty() && Singleton<UnitClassHolder>.Instance.ResolveUnit(currency1, unitClass, out var unit1))
                {
                    units.Add(unit1);
                    if (!currency2.IsNullOrEmpty() && Singleton<UnitClassHolder>.Instance.ResolveUnit(currency2, unitClass, out var unit2))
                    {
                        units.Add(unit2);
                    }
                }
                else
                {
                    units.Add(Settings.GetUnits().GetDefaultUnit(unitClass));
                }

                transaction.Commit();
                return units;
            }
        }

        #region ILibraryProviderInternal

        /// <summary>
        /// The write store is the proxy, which wraps _storage together with this provider.
        /// StorageRead hands out the same object through the read-only interface.
        /// </summary>
        private IStorage StorageWrite
        {
            get { return _proxyStorage; }
        }

        public IStorageRead StorageRead
        {
            get { return StorageWrite; }
        }

        /// <summary>
        /// Hpd and Cpm are virtual, so a derived provider can point most of the SQL in this class
        /// at other table sets. A few upgrade steps and LinkItem use TableList directly instead.
        /// </summary>
        protected virtual Hpd Hpd
        {
            get { return TableList.HpdCpm; }
        }

        protected virtual Cpm Cpm
        {
            get { return TableList.Cpm; }
        }

        /// <summary>
        /// Copies the current tree-level setting into the category processor before each read. The
        /// category list is then filtered by the requested types; a null or empty array keeps all
        /// types. Categories whose type is 0 are dropped in both cases, and the method always
        /// returns true.
        /// </summary>
        public bool GetCategories(CategoryList categoryList, CategoryType[] categoryTypes)
        {
            _catProcessor.CategoryTreeLevels = CategoryTreeLevels;
            var categories = _catProcessor.GetCategories();
            var typeHashSet = categoryTypes?.ToHashSet();
            if (!categoryTypes.IsNullOrEmpty())
            {
                categories = categories.Where(c => typeHashSet.Contains(c.Type));
            }
            categories
                .Where(c => (uint)c.Type != 0)
                .ForEach(categoryList.Add);

            return true;
        }

        public Category GetCategory(string path)
        {
            return new Category();
        }

        public void RegisterCategory(Category category)
        {
        }

        public void RemoveCategory(Category category)
        {
        }

        public bool CategoryExist(Category category)
        {
            return false;
        } 
        
        public bool ChangeCategoryType(Category category)
        {   
            return false;
        }

        public void UpdateCategoryName(string oldPath, string newPath)
        {
        }

        /// <summary>
        /// Reads part names and accessory-list names in one serializable transaction, so both come
        /// from the same state of the database. Part names come first in the result, followed by
        /// accessory-list names.
        /// </summary>
        public List<PartNameGuidVerCat> GetAllPartNames()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var partNames = Processors.PartProcessor.GetAllPartNames(transaction);
                var accessoryNames = Processors.AccessoryProcessor.GetAllAccessoryListNames(transaction);
                transaction.Commit();
                return partNames?.Concat(accessoryNames).ToList() ?? new List<PartNameGuidVerCat>();
            }
        }

        /// <summary>
        /// Rolls back when no part is found and commits otherwise. In both cases the transaction is
        /// disposed before the caller gets the part or null.
        /// </summary>
        public GenericPart GetPart(GUIDVer guidVer)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var genericPart = GetPartInternal(guidVer, transaction);

                if (genericPart == null)
                {
                    transaction.Rollback();
                }
                else
                {
                    transaction.Commit();
                }

                return genericPart;
            }
        }

        /// <summary>
        /// Looks up the Hpd category type for this GUID and version, then picks the reader. Only
        /// AccessoryList goes to the accessory processor; every other type, including one that
        /// cannot be recognised, goes to the part processor. Both readers receive only the GUID, so
        /// the version matters only for the category lookup. The caller's transaction is used and
        /// is not committed here.
        /// </summary>
        private GenericPart GetPartInternal(GUIDVer guidVer, IDbTransaction transaction)
        {
            var catType = MasterDataSqlHelper.GetHpdCategoryType(guidVer, transaction);

            if (catType != CategoryType.AccessoryList)
            {
                return Processors.PartProcessor.GetPartFromMasterData(transaction, guidVer.GUID);
            }

            return Processors.AccessoryProcessor.GetAccessoryListFromMasterData(transaction, guidVer.GUID);
        }

        /// <summary>
        /// Loads the highest stored version first; false is returned only when there is none.
        /// UpToDate may change upToDateCtime through ref, and that changed value is then written
        /// with UpdatePartDates. A PartNotFoundException from the date check is only logged, so the
        /// part is still added and true is returned.
        /// </summary>
        public bool GetParts(string guid, GenericPartList partList)
        {
            var highestVersion = GetHighestVersionPart(guid);
            if (highestVersion == null)
            {
                return false;
            }

            var queryAssistant = new MasterDataQueryAssistant(Processors, ActiveConnection);
            var upToDateCtime = DateTime.Now;
            //do date update
            try
            {
                if (queryAssistant.UpToDate(highestVersion, ref upToDateCtime) == false)
                {
                    queryAssistant.UpdatePartDates(highestVersion, upToDateCtime);
                }
            }
            catch (PartNotFoundException ex)
            {
                Log.Write(ex.Message);
            }

            // add part to the result collection
            partList.Add(highestVersion);

            return true;
        }

        /// <summary>
        /// An accessory-list category loads all accessory lists. Any other category must be a
        /// CategoryDynamic with a non-zero type, and its PartQuery is run. Connection errors are
        /// shown in a message box and reported as false instead of being thrown. Each part found
        /// gets the requested category and is stored under its GuidVer, so a later part with the
        /// same GuidVer replaces an earlier one.
        /// </summary>
        public bool GetParts(Category category, GenericPartDict partDict)
        {
            IEnumerable<GenericPart> parts;

            //load all parts
            if (category.Type == CategoryType.AccessoryList)
            {
                //accessories
                try
                {
                    parts = Processors.AccessoryProcessor.GetAllAccessoryLists(true);
                }
                catch (LibraryProviderConnectionException ex)
                {
                    FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.OK, ex.Message, false);
                    return false;
                }
            }
            else
            {
                //parts
                var dynamicCategory = category as CategoryDynamic;
                if (dynamicCategory == null || (uint) dynamicCategory.Type == 0)
                {
                    return false;
                }

                try
                {
                    var queryAssistant = new MasterDataQueryAssistant(Processors, ActiveConnection);
                    parts = queryAssistant.GetParts(dynamicCategory.PartQuery);
                }
                catch (LibraryProviderConnectionException ex)
                {
                    FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.OK, ex.Message, false);
                    return false;
                }
            }

            if (parts == null)
            {
                // nothing found
                return false;
            }

            foreach (var part in parts)
            {
                part.Category = category;
                partDict[part.GuidVer] = part;
            }
            return true;
        }

        /// <summary>
        /// Builds a GUIDVer with GUIDVer.MAX_VER as its version and reads it through GetPart, so
        /// the same commit and rollback rules apply and a missing part gives null.
        /// </summary>
        public GenericPart GetHighestVersionPart(string guid)
        {
            var guidVer = new GUIDVer(guid, GUIDVer.MAX_VER);
            return GetPart(guidVer);
        }

        /// <summary>
        /// New parts are saved through the same path as existing ones, UpdatePart, with no original
        /// part passed.
        /// </summary>
        public void RegisterPart(GenericPart part)
        {
            UpdatePart(part);
        }

        /// <summary>
        /// The part's own PartType picks the accessory-list or the part saver, and each save runs
        /// in its own serializable transaction. If the processor throws, Commit is never reached
        /// and disposing the transaction ends the work without committing it.
        /// </summary>
        public void UpdatePart(GenericPart part, GenericPart origPart = null)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                if (part.PartType == CategoryType.AccessoryList)
                {
                    Processors.AccessoryProcessor.SaveAccessoryListToMasterData(transaction, part);
                    transaction.Commit();
                }
                else
                {
                    Processors.PartProcessor.SavePartToMasterData(transaction, part);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns without doing anything for accessory lists. Only ordinary parts are copied, by
        /// the part processor, in a transaction that is committed on success.
        /// </summary>
        public void CopyPartInternal(GUIDVer orginalPartGuidVer, GenericPart copyPart)
        {
            if (copyPart.PartType == CategoryType.AccessoryList)
            {
                return;
            }

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                Processors.PartProcessor.CopyPartInternal(transaction, orginalPartGuidVer, copyPart);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The merge path is chosen by newPart.Category.Type, so newPart must have its Category
        /// set. No transaction is opened here, and the accessory-list merge gets no storage
        /// argument.
        /// </summary>
        public void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage)
        {
            if (newPart.Category.Type == CategoryType.AccessoryList)
            {
                Processors.AccessoryProcessor.MergeAccessoryList(existingPart, newPart);
                return;
            }

            Processors.PartProcessor.MergePart(existingPart, newPart, storage);
        }

        /// <summary>
        /// For each old part, it first relinks through SqlCommon.RelinkPart. It then rewrites Cpm
        /// accessory positions that name the old part number and variant so they name the new ones.
        /// All parts share one transaction, so an exception on any part leaves none of the changes
        /// committed.
        /// </summary>
        public void RelinkParts(GenericPart newPart, List<GenericPart> parts)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                foreach (GenericPart part in parts)
                {
                    SqlCommon.SqlCommon.RelinkPart(newPart, part, transaction, this.Hpd);
                    // Accessory positions record whether they point at a part or an accessory
                    // list. Filtering on that platform type keeps a part and an accessory list
                    // with the same name and variant apart.
                    var platformPartType = part.Category.Type == CategoryType.AccessoryList ? PlatformPartType.AccessoryList : PlatformPartType.Part;
                    new Update(Cpm.AccessoryPosition.TableName, 
                            new SqlData 
                            { 
                                { Cpm.AccessoryPosition.PartNr, newPart.Name },
                                { Cpm.AccessoryPosition.Variant, newPart.Variant },
                            })
                    {
                        Where = 
                            Cpm.AccessoryPosition.PartNr == part.Name &
                            Cpm.AccessoryPosition.Variant == part.Variant &
                            Cpm.AccessoryPosition.PartType == (int)platformPartType
                    }.Execute(transaction);

                    // Accessory-list positions are filtered only by name and variant, and they are
                    // rewritten only when the old entry is a part rather than an accessory list.
                    if (part.Category.Type != CategoryType.AccessoryList)
                    {
                        new Update(Cpm.AccessoryListPosition.TableName,
                                new SqlData
                                {
                                    { Cpm.AccessoryListPosition.PartNr, newPart.Name },
                                    { Cpm.AccessoryListPosition.Variant, newPart.Variant },
                                })
                        {
                            Where =
                                Cpm.AccessoryListPosition.PartNr == part.Name &
                                Cpm.AccessoryListPosition.Variant == part.Variant
                        }.Execute(transaction);
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Changes the stored version only when an Hpd part row exists for this exact GUID and
        /// version. The last-update mark is saved and committed whether or not a row matched.
        /// </summary>
        public void UpdatePartVersion(GUIDVer guidVer, int newVersion)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                int? idPart = Hpd.GetHpdPartId(transaction, guidVer);
                if (idPart != null)
                {
                    new Update(Hpd.Part.TableName, new SqlData {{Hpd.Part.Version, newVersion},})
                    {
                        Where = Hpd.Part.Guid == guidVer.GUID &
                                Hpd.Part.Version == guidVer.Version
                    }
                    .Execute(transaction);
                }
                SaveLastUpdate(transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Removes what the Hpd tables hold for a GUID. For the part id found for it: data chunks,
        /// outgoing links, names and property values. Then it removes the mapping rows and every
        /// part row with that GUID, and the accessory-list mapping rows. It runs in the caller's
        /// transaction and never commits. When part is null it tries to load the part to learn its
        /// name and type; any failure there is swallowed so the deletion goes on. Links pointing at
        /// the part are removed only when removeLinks is set and the part is known.
        /// </summary>
        public void DeleteHpdData(IDbTransaction transaction, string guid, GenericPart part, bool removeLinks)
        {
            int? hpdId = MasterDataSqlHelper.GetHpdPartId(guid, transaction);
            if (hpdId != null)
            {
                // data
                new Delete(Hpd.Data.TableName){Where = Hpd.Data.IdPart == hpdId}.Execute(transaction);

                // links
                new Delete(Hpd.Link.TableName){Where = Hpd.Link.IdParent == hpdId}.Execute(transaction);

                // name
                new Delete(Hpd.PartName.TableName){Where = Hpd.PartName.IdPart == hpdId}.Execute(transaction);

                // property
                new Delete(Hpd.Propval.TableName){Where = Hpd.Propval.IdPart == hpdId}.Execute(transaction);
            }

            // The stored version is read before the link cleanup because the link table layout
            // depends on it. Below 9016 a link points at its child through an id_child column.
            // From 9016 on it names the child by part name, variant and category, as
            // ChangeHpdLinksStructure sets it up.
            var dbVersion = GetLibraryVersion(transaction);
            
            // have to get catType from db
            if(part == null)
            {
                try
                {
                    var guidVer = new GUIDVer(guid, GUIDVer.MAX_VER);
                    part = GetPartInternal(guidVer, transaction);
                }
                catch {}
            }

            if (part != null && removeLinks)
            {
                // Old layout: links naming this part as child are found by its Hpd id. The
                // id_child column key is built from the column name directly, and nothing is
                // removed when no Hpd id was found.
                if (dbVersion < 9016)
                {
                    if (hpdId != null)
                    {
                        // also remove links where this guid appears as child
                        var colChildId = new TableColumnKey(Hpd.Link.TableName, "id_child");
                        new Delete(Hpd.Link.TableName){Where = colChildId == hpdId.Value}.Execute(transaction);
                    }
                }
                else
                {
                    // New layout: links are matched by name, variant and link category, so
                    // deleting a part leaves links to an accessory list with the same name and
                    // variant in place.
                    var linkType = part.PartType == CategoryType.AccessoryList
                        ? LinkCategory.AccessoryList
                        : LinkCategory.Part;
                    new Delete(Hpd.Link.TableName)
                    {
                        Where = Hpd.Link.PartName == part.Name & Hpd.Link.Variant == part.Variant & Hpd.Link.Category == (int) linkType
                    }.Execute(transaction);
                }
            }

            // mapping
            new Delete(Hpd.Mapping.TableName){Where = Hpd.Mapping.Guid == guid}.Execute(transaction);
            new Delete(Hpd.MappingAccessoryList.TableName) {Where = Hpd.MappingAccessoryList.Guid == guid }.Execute(transaction);

            // part
            new Delete(Hpd.Part.TableName){Where = Hpd.Part.Guid == guid}.Execute(transaction);
        }

        /// <summary>
        /// Deletes one variant of a Cpm part together with its function templates, mounting panel
        /// positions and modules. It then counts the variants left for the same part id, and only
        /// when none remain deletes the part-level rows and the part row itself. Example: for a
        /// part with variants 1 and 2, deleting variant 1 keeps the part row, and deleting variant
        /// 2 afterwards removes it. Every table here is filtered on columns named id and variant.
        /// </summary>
        private void DeleteCpmData(IDbTransaction transaction, int cpmPartId, string cpmVariantId)
        {
            var exprParent = (SqlExpr)@"id" == cpmPartId; // parent part
            
            // delete variant
            var exprPartVar = exprParent & ((SqlExpr)@"variant" == cpmVariantId);
            new Delete(Cpm.Variant.TableName){Where = exprPartVar}.Execute(transaction);

            // delete function templates
            new Delete(Cpm.FunctionTemplate.TableName){Where = exprPartVar}.Execute(transaction);


            // delete all mounting panel positions
            new Delete(Cpm.MountingPanelPosition.TableName){Where = exprPartVar}.Execute(transaction);

            // delete all modules   
            new Delete(Cpm.Module.TableName){Where = exprPartVar}.Execute(transaction);

            // Counted after the variant row was deleted in the same transaction, so the deleted
            // variant is no longer included in the count.
            var variantCount = new Select(new SqlExprRaw(@"COUNT(*)"))
                {
                    From = Cpm.Variant.TableName,
                    Where = exprParent
                }
                .GetFirstRecord<int>(transaction);

            if (variantCount == 0)
            {
                // delete attributes
                new Delete(Cpm.Attribute.TableName){Where = exprParent}.Execute(transaction);

                // delete blocking surface positions
                new Delete(Cpm.BlockingSurfacePosition.TableName){Where = exprParent}.Execute(transaction);

                // delete constructions
                new Delete(Cpm.Construction.TableName){Where = exprParent}.Execute(transaction);

                // delete door positions
                new Delete(Cpm.DoorPosition.TableName){Where = exprParent}.Execute(transaction);

                // delete drilling positions
                new Delete(Cpm.DrillingPosition.TableName){Where = exprParent}.Execute(transaction);

                // delete free properties
                new Delete(Cpm.FreeProperty.TableName){Where = exprParent}.Execute(transaction);

                // delete grids
                new Delete(Cpm.Grid.TableName){Where = exprParent}.Execute(transaction);

                // delete parts
                new Delete(Cpm.Part.TableName){Where = exprParent}.Execute(transaction);

                // delete part constructions
                new Delete(Cpm.PartConstructionPosition.TableName){Where = exprParent}.Execute(transaction);

                // delete safety related parts
                new Delete(Cpm.SafetyRelatedValuePosition.TableName){Where = exprParent}.Execute(transaction);

                // delete support bars
                new Delete(Cpm.SupportBarPosition.TableName){Where = exprParent}.Execute(transaction);

                // delete terminals
                new Delete(Cpm.Terminal.TableName){Where = exprParent}.Execute(transaction);

                // delete terminal positions
                new Delete(Cpm.TerminalPosition.TableName){Where = exprParent}.Execute(transaction);
            }
        }

        /// <summary>
        /// The cleanup runs only with read-write permission on every Hpd and Cpm table. With less
        /// permission, an empty transaction is committed and the method returns without error.
        /// </summary>
        public void CleanUpDatabase()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                if (SqlHelper.CheckPermissions(transaction, Hpd.Tables().Concat(Cpm.Tables())) == SqlPermission.ReadWrite)
                {
                    CleanUpDatabase(transaction);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Collects the GUIDs of orphaned entries from four queries and deletes their Hpd data with
        /// links included. Each query runs only when both of its tables exist; otherwise its list
        /// stays empty. The full joins find part rows without a mapping and mappings without a part
        /// row. The left joins find mappings whose Cpm variant or Cpm accessory list is gone. It
        /// works in the caller's transaction and does not commit.
        /// </summary>
        private void CleanUpDatabase(IDbTransaction transaction)
        {
            // parts

            List<string> partGuids;
            if (SqlHelper.TableExists(transaction, Hpd.Part.TableName, Hpd.Mapping.TableName))
            {
                // COALESCE picks whichever side of the full join is present: the part GUID when
                // there is no mapping, or the mapping GUID when there is no part. A null category
                // is the mapping-only case. Materials, patterns and accessory lists are excluded
                // because RegisterAppearance and the accessory mapping table store them without a
                // row in this mapping table.
                partGuids = new Select(SqlFunction.Coalesce(Hpd.Part.Guid, Hpd.Mapping.Guid))
                {
                    From = Hpd.Mapping.TableName,
                    Join = new Join(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid, JoinType.Full),
                    Where = 
                        (Hpd.Part.Guid.IsNull() | 
                         Hpd.Mapping.Guid.IsNull()) &
                        (SqlExpr.Column(Hpd.Part.Category).NotIn(new object[] { CategoryType.Material, CategoryType.Pattern, CategoryType.AccessoryList }) | 
                         SqlExpr.Column(Hpd.Part.Category).IsNull())
                }.GetRecords(transaction).Select(record => (string)record[0]).ToList();
            }
            else
            {
                partGuids = new List<string>();
            }

            // accessory lists
            List<string> accessoryListGuids;
            if (SqlHelper.TableExists(transaction, Hpd.Part.TableName, Hpd.MappingAccessoryList.TableName))
            {
                // Same check for accessory lists: only rows whose category is AccessoryList, or is
                // missing because no part row exists, count as orphans.
                accessoryListGuids = new Select(SqlFunction.Coalesce(Hpd.Part.Guid, Hpd.MappingAccessoryList.Guid))
                {
                    From = Hpd.MappingAccessoryList.TableName,
                    Join = new Join(Hpd.Part.TableName, Hpd.Part.Guid, Hpd.MappingAccessoryList.Guid, JoinType.Full),
                    Where =
                        (Hpd.Part.Guid.IsNull() |
                         Hpd.MappingAccessoryList.Guid.IsNull()) &
                        (SqlExpr.Column(Hpd.Part.Category).In(new object[] { CategoryType.AccessoryList }) | 
                         SqlExpr.Column(Hpd.Part.Category).IsNull())
                }.GetRecords(transaction).Select(record => (string)record[0]).ToList();
            }
            else
            {
                accessoryListGuids = new List<string>();
            }

            // cpm parts
            List<string> cpmPartGuids;
            if (SqlHelper.TableExists(transaction, Hpd.Mapping.TableName, Cpm.Variant.TableName))
            {
                // A mapping whose Cpm part id and variant pair has no variant row points at
                // deleted Cpm data. The left join leaves Cpm.Variant.Id null for such a mapping.
                cpmPartGuids = new Select(Hpd.Mapping.Guid)
                {
                    From = Hpd.Mapping.TableName,
                    Join = new Join(Cpm.Variant.TableName,
                        (Cpm.Variant.Id == Hpd.Mapping.CpmPartId) & (Cpm.Variant.VariantId == Hpd.Mapping.CpmVariantId),
                        JoinType.Left),
                    Where = Cpm.Variant.Id.IsNull()
                }.GetRecords(transaction).Select(record => (string)record[0]).ToList();
            }
            else
            {
                cpmPartGuids = new List<string>();
            }

            // cpm accessory lists
            List<string> cpmAccessoryListGuids;
            if (SqlHelper.TableExists(transaction, Hpd.MappingAccessoryList.TableName, Cpm.AccessoryList.TableName))
            {
                cpmAccessoryListGuids = new Select(Hpd.MappingAccessoryList.Guid)
                {
                    From = Hpd.MappingAccessoryList.TableName,
                    Join = new Join(Cpm.AccessoryList.TableName,
                        Cpm.AccessoryList.Id == Hpd.MappingAccessoryList.CpmAccessoryListId,
                        JoinType.Left),
                    Where = Cpm.AccessoryList.Id.IsNull()
                }.GetRecords(transaction).Select(record => (string)record[0]).ToList();
            }
            else
            {
                cpmAccessoryListGuids = new List<string>();
            }

            // Distinct is needed because one GUID can appear in more than one list. For example, a
            // mapping with no part row whose Cpm variant is also gone appears in both the first
            // and the third list. Each GUID is deleted only once.
            var invalidGuids = partGuids.Concat(accessoryListGuids)
                .Concat(cpmPartGuids).Concat(cpmAccessoryListGuids)
                .Distinct().ToList();

            if (invalidGuids.Any())
            {
                foreach (string invalidGuid in invalidGuids)
                {
                    DeleteHpdData(transaction, invalidGuid, null, true);
                }
                
                Log.Write(@"Database cleanup finished. " + 
                    Environment.NewLine + @" - invalid parts deleted: " + string.Join(", ", partGuids) + @" " +
                    Environment.NewLine + @" - invalid accessory lists deleted: " + string.Join(", ", accessoryListGuids) + @" " +
                    Environment.NewLine + @" - invalid variants deleted: " + string.Join(", ", cpmPartGuids) + @" " +
                    Environment.NewLine);
            }
        }

        /// <summary>
        /// Accessory lists go to the accessory processor. For parts, Hpd and Cpm data are deleted
        /// only when a mapping record exists, so a part with no mapping is left alone apart from
        /// the last-update mark. All changes, including SaveLastUpdate, commit together.
        /// </summary>
        public void RemovePart(GenericPart part, bool removeLinks)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                if (part.PartType == CategoryType.AccessoryList)
                {
                    Processors.AccessoryProcessor.RemoveAccessoryList(part, transaction, removeLinks);
                }
                else
                {
                    GUIDVer guidVer = part.GuidVer;
                    // The mapping must be read before DeleteHpdData runs, because DeleteHpdData
                    // deletes the mapping row that supplies the Cpm part id and variant passed to
                    // DeleteCpmData.
                    MappingInfoRecord mappingRecord = Processors.PartProcessor.GetMappingInfoRecord(transaction, guidVer);
                    if (mappingRecord != null)
                    {
                        DeleteHpdData(transaction, guidVer.GUID, part, removeLinks);
                        DeleteCpmData(transaction, mappingRecord.CpmPartId, mappingRecord.CpmVariantId);
                    }
                }

                SaveLastUpdate(transaction);
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Sets Valid to false on every Hpd part row with this GUID, for all versions at once.
        /// Nothing is deleted.
        /// </summary>
        public void InvalidatePart(GenericPart part)
        {
            var exprPartType = Hpd.Part.Guid == part.GuidVer.GUID;

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                Processors.PartProcessor.SaveTableColumn(transaction, exprPartType, Hpd.Part.Valid, false);
                transaction.Commit();
            }
        }

        #endregion ILibraryProviderInternal

        /// <summary>
        /// Set at the very start of Connect, so it keeps the connection even when Connect later
        /// throws.
        /// </summary>
        public Connection ActiveConnection { get; private set; }
        /// <summary>
        /// True when the permission check finds only read access. Upgrade refuses to upgrade such a
        /// library and throws instead.
        /// </summary>
        public bool IsLibraryReadOnly { get; private set; }
        
        public SupportedFeatures SupportedFeatures
        {
            get
            {
                return
                    SupportedFeatures.CanSaveMacro |
                    SupportedFeatures.CanSavePartAttachments |
                    SupportedFeatures.CanSavePartData |
                    SupportedFeatures.ExtendedUpgradeFrom530 |
                    SupportedFeatures.GenericPartNameUnique
                    ;
            }
        }

        /// <summary>
        /// Sets ActiveConnection and then rejects installs where IsCommercial is false. The first
        /// transaction checks permissions on all Hpd and Cpm tables and validates the Cpm schema.
        /// It then either creates the Hpd tables, when none exist, or rejects a library stored by a
        /// newer version. After that the working objects are built, cleanup and upgrade run, and
        /// PostUpgrade checks the tables. _connected becomes true only if every step succeeds.
        /// </summary>
        public void Connect(Connection connection, bool readOnly)
        {
            ActiveConnection = connection;

            //This should not be used in non-commercial version. We throw an exception right away in this case.
            if (!Lamparna.Instance.IsCommercial())
            {
                throw new LibraryProviderNotSupportMasterException();
            }

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(connection, IsolationLevel.Serializable))
            {
                // None throws a permission exception, Read marks the library read-only, and
                // ReadWrite allows writes.
                SqlPermission hpdPermission = SqlHelper.CheckPermissions(transaction, Hpd.Tables().Concat(Cpm.Tables()));

                if (hpdPermission == SqlPermission.None)
                {
                    throw new LibraryProviderPermissionException();
                }

                IsLibraryReadOnly = hpdPermission == SqlPermission.Read;
                TestMasterDataTables(transaction);
                // Hpd tables are created only when not a single one exists. When some but not all
                // exist, the version check runs instead.
                if (TestNoHpdTableCreated(transaction))
                {
                    CreateHpdTables(transaction);
                }
                else
                {
                    int dbVersion = GetLibraryVersion(transaction);

                    // Only a newer stored version stops the connection here. An older one is
                    // handled later by Upgrade, after the processors exist.
                    if (dbVersion > MasterDataProviderConstants.LibraryVersion)
                    {
                        Log.Error($@"Library cannot be opened, because it was saved with a newer version. Db version: {dbVersion}, app version: {MasterDataProviderConstants.LibraryVersion}");
                        throw new LibraryProviderGreaterVersionException(dbVersion.ToString());
                    }
                }

                transaction.Commit();
            }

            // The objects are built inside a transaction because the processor container takes one
            // in its constructor.
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                _storage = new MasterDataStorage(ActiveConnection);
                _proxyStorage = new MasterDataProxyStorage(this, _storage);
                Processors = new MasterDataProcessorContainer(ActiveConnection, transaction, this);
                _catProcessor = new MasterDataCategories(CategoryTreeLevels, Processors, ActiveConnection);
            }

            // The order matters. Cleanup removes orphaned rows before Upgrade checks part
            // versions, and PostUpgrade then checks tables that upgrade steps may have created,
            // such as the accessory-list mapping table.
            DatabaseCleanup();

            Upgrade();

            PostUpgrade();

            _connected = true;
        }

        /// <summary>
        /// Builds the storage, proxy, processor container and category processor again with this
        /// transaction. The orphan cleanup then runs only when the permission check reports
        /// read-write access.
        /// </summary>
        private void DatabaseCleanup()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                _storage = new MasterDataStorage(ActiveConnection);
                _proxyStorage = new MasterDataProxyStorage(this, _storage);
                Processors = new MasterDataProcessorContainer(ActiveConnection, transaction, this);
                _catProcessor = new MasterDataCategories(CategoryTreeLevels, Processors, ActiveConnection);

                if (SqlHelper.CheckPermissions(transaction, Hpd.Tables().Concat(Cpm.Tables())) == SqlPermission.ReadWrite)
                {
                    CleanUpDatabase(transaction);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Throws LibraryProviderDbCorruptedException when any Hpd table is missing after the
        /// upgrade. The transaction is only read from.
        /// </summary>
        private void PostUpgrade()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                if (TestHpdTables(transaction) == false)
                {
                    throw new LibraryProviderDbCorruptedException(@"Some DB tables are missing");
                }
            }
        }

        /// <summary>
        /// Tests the server on every call and overwrites _connected with the result, so a provider
        /// that connected earlier reports false while the server is offline.
        /// </summary>
        public bool IsConnected()
        {
            _connected = SqlHelper.TestSqlServerOnline(ActiveConnection);
            Log.Write(@"Database is " + (_connected ? @"online." : @"offline"));
            return _connected;
        }

        /// <summary>
        /// Gets an instance of this library provider's settings
        /// </summary>
        /// <returns></returns>
        public ILibrarySystemSettings GetSystemSettings()
        {
            return new MasterDataSettings();
        }

        /// <summary>
        /// Locks the library. 
        /// </summary>
        /// <returns>True if the lock succeeded</returns>
        public bool LockLibrary()
        {
            return true;
        }

        /// <summary>
        /// Returns the later of two timestamps as a file time. One is Hpd DbConfig.LastUpdate. The
        /// other is the Cpm option lastchange, parsed in the yyyy-MM-ddTHH:mm:ssZ form and
        /// converted with ToFileTimeUtc. A missing or unparsable lastchange gives 0 even when
        /// LastUpdate is set. When LastUpdate is null the comparison is false and the Cpm value is
        /// used. Example: LastUpdate 500 and a Cpm value of 400 give 500.
        /// </summary>
        public double GetLastestAction()
        {
            double latestAction;
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                double? lastUpdate = new Select(Hpd.DbConfig.LastUpdate){Top = 1, From = Hpd.DbConfig.TableName}.GetFirstRecord<double>(transaction);
                new Select(Cpm.Option.Value){Top = 1, From = Cpm.Option.TableName, Where = Cpm.Option.Name == @"lastchange"}.GetFirstRecord(out string lastChange, transaction);

                try
                {
                    var value = DateTime.ParseExact(lastChange, @"yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

                    double fromDb = value.ToFileTimeUtc();
                    
                    latestAction = lastUpdate > fromDb ? (double) lastUpdate : fromDb;
                }
                catch (Exception)
                {
                    latestAction = 0;
                }
                finally
                {
                    transaction.Commit();
                }
            }
            return latestAction;
        }

        /// <summary>
        /// Gets all properties defined on all parts in the whole library
        /// </summary>
        public List<PropDef> GetAllProperties()
        {
            // Combines Hpd property definitions with Cpm free properties, both read in one
            // transaction. Free properties whose PropDef ends up with a null ID are left out.
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                List<PropDef> properties = GetAllProperties(transaction);
                List<PropDef> freeProperties = GetAllFreeProperties(transaction);
                properties.AddRange(freeProperties.Where(fp => fp.ID != null));
                transaction.Commit();
                return properties;
            }
        }

        /// <summary>
        /// Returns an empty list instead of failing when the Hpd property table does not exist. The
        /// int casts expect non-null unit class and type columns; a DBNull value would make the
        /// cast throw.
        /// </summary>
        private List<PropDef> GetAllProperties(IDbTransaction transaction)
        {
            if (SqlHelper.TableExists(transaction, Hpd.Property.TableName))
            {
                return
                    new Select(Hpd.Property.Name, Hpd.Property.PropType, Hpd.Property.UnitClass)
                        {
                            From = Hpd.Property.TableName
                        }
                        .GetRecords(transaction)
                        .Select(r => new PropDef(
                            (UNIT_CLASS) (int) r[Hpd.Property.UnitClass],
                            (string) r[Hpd.Property.Name],
                            (PROP_TYPE) (int) r[Hpd.Property.PropType]))
                        .ToList();
            }
            else
            {
                return new List<PropDef>(0);
            }
        }

        /// <summary>
        /// Every free property becomes a STRING PropDef with unit class COLOR. Its name is the
        /// current-language part of its description, which MultiLangString splits on ';'. A DBNull
        /// description gives a null name.
        /// </summary>
        private List<PropDef> GetAllFreeProperties(IDbTransaction transaction)
        {
            if (SqlHelper.TableExists(transaction, Cpm.FreeProperty.TableName))
            {
                return
                    new Select(Cpm.FreeProperty.Id, Cpm.FreeProperty.Position, Cpm.FreeProperty.Description, Cpm.FreeProperty.Unit, Cpm.FreeProperty.Value)
                        {
                            From = Cpm.FreeProperty.TableName
                        }
                        .GetRows(transaction)
                        .Select(r => new PropDef(UNIT_CLASS.COLOR, 
                                r[Cpm.FreeProperty.Description].GetType() == typeof(DBNull) 
                                    ? null 
                                    : new MultiLangString((string)r[Cpm.FreeProperty.Description], ';').GetCurrent(), 
                                PROP_TYPE.STRING))
                        .ToList();
            }
            else
            {
                return new List<PropDef>(0);
            }
        }

        /// <summary>
        /// Returns each distinct family name from all Hpd part rows, skipping null and empty
        /// values. No ordering is requested, so the order is whatever the server returns.
        /// </summary>
        public List<string> GetAllFamilies()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                List<string> families = new Select(Hpd.Part.Family)
                {
                    Distinct = true,
                    From = Hpd.Part.TableName,
                    Where = Hpd.Part.Family.IsNotNull() & (Hpd.Part.Family != string.Empty)
                }
                .GetRecords(transaction)
                .Select(r => (string)r[Hpd.Part.Family])
                .ToList();

                transaction.Commit();
                return families;
            }
        }

        /// <summary>
        /// Returns the short name of every Cpm address row, with no distinct filter, so repeated
        /// names stay in the list.
        /// </summary>
        public List<string> GetAllCompanies()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var records = new Select(Cpm.Address.ShortName) { From = Cpm.Address.TableName }.GetRecords(transaction);
                List<string> companies = records.Select(r => r.GetString(0)).ToList();
                transaction.Commit();
                return companies;
            }
        }

        public List<string> GetAllTags()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var tags = Processors.PartProcessor.GetTags(transaction);
                transaction.Commit();
                return tags;
            }
        }

        /// <summary>
        /// Deletes every Cpm attribute row whose value equals the tag, for all parts at once, and
        /// saves the last-update mark in the same transaction.
        /// </summary>
        public void DeleteTag(string tag)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                new Delete(Cpm.Attribute.TableName){Where = Cpm.Attribute.Value == (tag)}.Execute(transaction);
                SaveLastUpdate(transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns true when UpToDate reports stale dates for the exported part, and also when the
        /// part is not found in the library. The new date UpToDate computes is not written back
        /// here.
        /// </summary>
        public bool IsSaveNeedAfterLoad(LibEntity entity)
        {
            var queryAssistant = new MasterDataQueryAssistant(Processors, ActiveConnection);
            var upToDateCtime = DateTime.Now;

            //do date update
            try
            {
                return queryAssistant.UpToDate(entity.ExportGenericPart(), ref upToDateCtime) == false;
            }
            catch (PartNotFoundException ex)
            {
                // we don't believe this part is in the library
                Log.WriteException(ex);
                return true;
            }
        }

        public IQueryManager Queries { get { return _queryManager; } }

        private ILibraryQuery GetQueryInstance()
        {
            return new MasterDataQuery(Processors, ActiveConnection, CategoryTreeLevels);
        }

        /// <summary>
        /// An empty ERP value is always allowed. Otherwise the part's mapping supplies the Cpm part
        /// id. A part without a mapping passes a null id, and the part processor decides the
        /// result.
        /// </summary>
        public bool CanUseErp(string erp, GenericPart genericPart)
        {
            if (erp.IsNullOrEmpty())
            {
                return true;
            }
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                MappingInfoRecord mappingInfo = Processors.PartProcessor.GetMappingInfoRecord(transaction, genericPart.GuidVer);
                var result = Processors.PartProcessor.CanUseErp(transaction, mappingInfo?.CpmPartId, erp);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Accessory-list names are checked by name and GUID only, and the answer maps to Yes or
        /// Part; partVariant plays no role in that case. Parts are checked by number, variant and
        /// GuidVer in the part processor.
        /// </summary>
        public CanUsePartNameResult CanUsePartName(string partName, string partVariant, GUIDVer guidVer, CategoryType type)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                CanUsePartNameResult result;

                if (type == CategoryType.AccessoryList)
                {
                    result = Processors.AccessoryProcessor.CanUseAccessoryListName(transaction, partName, guidVer.GUID)
                        ? CanUsePartNameResult.Yes
                        : CanUsePartNameResult.Part;
                }
                else
                {
                    result = Processors.PartProcessor.CanUsePartNumber(transaction, partName, partVariant, guidVer);
                }

                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Only the part name and variant go to the part processor, inside a serializable
        /// transaction that is committed before returning.
        /// </summary>
        public bool CanUseNewVariantName(string partName, string partVariant, PartVersion version)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var result = Processors.PartProcessor.CanUseNewVariantName(transaction, partName, partVariant);
                transaction.Commit();
                return result;
            }
        }

        // Used by validator
        public int GetPartCount(CategoryType categoryType)
        {
            RedPillMod.Assert(false, "developer.one", "Should be implemented - validator uses this method");
            return 0;
        }

        #region ILibraryProviderWithCache

        /// <summary>
        /// Loads a bitmap from storage
        /// </summary>
        /// <param name="id"></param>
        /// <param name="chunkName"></param>
        /// <returns></returns>
        private Bitmap LoadAppearanceBitmap(int id, string chunkName)
        {
            using (IDbTransaction transaction = 
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                byte[] imageBytes;
                new Select(Hpd.Data.Value)
                    {
                        Top = 1,
                        From = Hpd.Data.TableName,
                        Where = Hpd.Data.IdPart == id & Hpd.Data.Name == chunkName
                    }
                    .GetFirstRecord(out imageBytes, transaction);

                // A missing row and a zero-length value both give null, so a lazy material loader
                // built on this method yields no image.
                if (imageBytes == null || imageBytes.Length == 0)
                {
                    transaction.Commit();
                    return null;
                }

                using (MemoryStream memStream = new MemoryStream(imageBytes))
                {
                    // The stream-based bitmap is copied into a second Bitmap. GDI+ needs the
                    // source stream kept open for a stream-based image, while the copy stays
                    // usable after memStream is disposed.
                    var bitmap = new Bitmap(new Bitmap(memStream));
                    transaction.Commit();
                    return bitmap;
                }
            }
        }

        /// <summary>
        /// Looks up the Hpd part id by the GUID in its 32-digit "N" form, the same form
        /// GetAppearance uses in its filter. Returns null when no row exists.
        /// </summary>
        private int? GetAppearanceId(IDbTransaction transaction, Guid guid)
        {
            return new Select(Hpd.Part.Id)
                {
                    From = Hpd.Part.TableName,
                    Where = Hpd.Part.Guid == guid.ToString("N")
                }
                .GetFirstRecord<int>(transaction);
        }

        /// <summary>
        /// Deserializes the chunk held in the record's value column; null or empty bytes give null.
        /// For a material, the bitmaps are not loaded here. The method checks which of the diffuse,
        /// normal and reflection chunks exist and installs a loader only for those; each loader
        /// later reads its chunk by part id and name. The chunk names are the appearance's
        /// ChunkName plus a suffix, the same names SerializeAppearance writes.
        /// </summary>
        private T GetAppearance<T>(SqlData record) where T : AppearanceBase
        {
            byte[] bytes = record?[Hpd.Data.Value] as byte[];
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            T appearance;
            using (var mem = new MemoryStream(bytes))
            {
                appearance = Serializer.Deserialize<T>(mem);
            }
            if (appearance is Material material)
            {
                // We're setting up lazy loaders to postpone the actual image loading to the moment where the properties are
                // accessed.
                int hpdPartId = (int) record[Hpd.Data.IdPart];
                using (IDbTransaction transaction =
                    SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
                {
                    if (HasHeavyDataChunk(transaction, hpdPartId, appearance.ChunkName + " diffuse"))
                    {
                        material.SetUpLazyLoaderDiffuse(() => LoadAppearanceBitmap(hpdPartId, appearance.ChunkName + " diffuse"));
                    }
                    if (HasHeavyDataChunk(transaction, hpdPartId, appearance.ChunkName + " normal"))
                    {
                        material.SetUpLazyLoaderNormal(() => LoadAppearanceBitmap(hpdPartId, appearance.ChunkName + " normal"));
                    }
                    if (HasHeavyDataChunk(transaction, hpdPartId, appearance.ChunkName + " refl"))
                    {
                        material.SetUpLazyLoaderReflection(() => LoadAppearanceBitmap(hpdPartId, appearance.ChunkName + " refl"));
                    }
                    transaction.Commit();
                }
            }
            return appearance;
        }

        /// <summary>
        /// The chunk name is the type name, so T must be Material or Pattern, which the assertion
        /// checks. The part and data rows are joined, and both the chunk name and the GUID must
        /// match. No match gives null.
        /// </summary>
        private T GetAppearance<T>(Guid guid) where T : AppearanceBase
        {
            using (IDbTransaction transaction =
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                string chunkName = typeof(T).Name;
                RedPillMod.Assert(typeof(T) == typeof(Material) || typeof(T) == typeof(Pattern),
                    "developer.two", "Check against Chunks.cs");

                var record = new Select
                    {
                        Top = 1,
                        From = Hpd.Part.TableName,
                        Join = new Join(Hpd.Data.TableName, Hpd.Part.Id, Hpd.Data.IdPart),
                        Where = Hpd.Data.Name == chunkName & Hpd.Part.Guid == guid.ToString("N")
                    }
                    .GetRow(transaction);
                if (record == null)
                {
                    transaction.Commit();
                    return null;
                }
                T appearance = GetAppearance<T>(record);
                transaction.Commit();
                return appearance;
            }
        }

        /// <summary>
        /// Deserializes every part row that has a data chunk named after T. A record with an empty
        /// value becomes a null entry in the list. ToList runs before Commit, so no query runs
        /// after the transaction ends.
        /// </summary>
        private IEnumerable<T> GetAllAppearances<T>() where T : AppearanceBase
        {
            using (IDbTransaction transaction =
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                string chunkName = typeof(T).Name;
                RedPillMod.Assert(typeof(T) == typeof(Material) || typeof(T) == typeof(Pattern),
                    "developer.two", "Check against Chunks.cs");
                var records = new Select
                    {
                        From = Hpd.Part.TableName,
                        Join = new Join(Hpd.Data.TableName, Hpd.Part.Id, Hpd.Data.IdPart),
                        Where = Hpd.Data.Name == chunkName
                    }
                    .GetRecords(transaction)
                    .Select(GetAppearance<T>)
                    .ToList();
                transaction.Commit();
                return records;
            }
        }

        /// <summary>
        /// Deletes the part row and every data row with that part id, which includes a material's
        /// bitmap chunks, since they share the id. Returns false when the GUID is not registered.
        /// </summary>
        private bool DeleteAppearance(AppearanceBase appearance)
        {
            using (IDbTransaction transaction =
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                int? id = GetAppearanceId(transaction, appearance.Id);
                if (!id.HasValue)
                {
                    transaction.Commit();
                    return false;
                }

                new Delete(Hpd.Part.TableName){Top = 1, Where = Hpd.Part.Id == id.Value}.Execute(transaction);
                new Delete(Hpd.Data.TableName){Where = Hpd.Data.IdPart == id.Value}.Execute(transaction);
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// For a material, properties whose names end in Map are kept out of the main chunk while
        /// it is serialized, and the filter is then cleared. The diffuse, normal and reflection
        /// maps are saved as their own chunks, which GetAppearance later reads lazily. A null
        /// binary for a map deletes that chunk through SaveAppearanceChunk. Always returns true.
        /// </summary>
        private bool SerializeAppearance(IDbTransaction transaction, int id, AppearanceBase appearance)
        {
            Material material = appearance as Material;
            if (material != null)
            {
                material.ShouldSerializeFunc = s => !s.EndsWith(@"Map");
            }
            byte[] bytes;
            using (var mem = new MemoryStream())
            {
                Serializer.Serialize(mem, appearance);
                bytes = mem.GetBuffer();
            }
            if (material != null)
            {
                material.ShouldSerializeFunc = null;

                var parser = new BitmapObjectParser();
                SaveAppearanceChunk(transaction, id, appearance.ChunkName + " diffuse", parser.GetBinaryData(material.DiffuseMap));
                SaveAppearanceChunk(transaction, id, appearance.ChunkName + " normal", parser.GetBinaryData(material.NormalMap));
                SaveAppearanceChunk(transaction, id, appearance.ChunkName + " refl", parser.GetBinaryData(material.ReflectionMap));
            }
            SaveAppearanceChunk(transaction, id, appearance.ChunkName, bytes);
            return true;
        }


        /// <summary>
        /// Null or unregistered appearances give false. Otherwise the version and name are updated
        /// and all chunks are rewritten in one transaction.
        /// </summary>
        private bool UpdateAppearance(AppearanceBase appearance)
        {
            if (appearance == null)
            {
                return false;
            }
            using (IDbTransaction transaction =
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                int? id = GetAppearanceId(transaction, appearance.Id);
                if (!id.HasValue)
                {
                    transaction.Commit();
                    return false;
                }

                new Update(Hpd.Part.TableName, new SqlData { { Hpd.Part.Version, appearance.Version } })
                {
                    Where = Hpd.Part.Id == id.Value
                }.Execute(transaction);

                new Update(Hpd.PartName.TableName, new SqlData {{Hpd.PartName.Name, appearance.Name}})
                {
                    Where = Hpd.PartName.IdPart == id.Value
                }.Execute(transaction);

                SerializeAppearance(transaction, id.Value, appearance);
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// True when any data row exists for this part id and chunk name. It is used both to
        /// install lazy loaders and to choose between update and insert.
        /// </summary>
        private bool HasHeavyDataChunk(IDbTransaction transaction, int hpdPartId, string chunkName)
        {
            return new Select(Hpd.Data.IdPart)
                       {
                           From = Hpd.Data.TableName,
                           Where = Hpd.Data.IdPart == hpdPartId & Hpd.Data.Name == chunkName
                       }
                       .GetFirstRecord<int>(transaction) != null;
        }

        /// <summary>
        /// Updates, inserts or deletes one data row. Non-null data is passed as an Image-typed
        /// SqlParameter and updates the chunk when it exists, or inserts it otherwise. Null data
        /// deletes the chunk. Runs in the caller's transaction.
        /// </summary>
        private void SaveAppearanceChunk(IDbTransaction transaction, int hpdPartId, string chunkName, byte[] data)
        {
            SqlStatement sqlStatement;
            if (data != null)
            {
                var param = new SqlParameter("@" + Hpd.Data.Value.Column, SqlDbType.Image, data.Length) {Value = data};
                if (HasHeavyDataChunk(transaction, hpdPartId, chunkName))
                {
                    sqlStatement = new Update(Hpd.Data.TableName, new SqlData { { Hpd.Data.Value, param } })
                    {
                        Where = Hpd.Data.IdPart == hpdPartId & Hpd.Data.Name == chunkName
                    };
                }
                else
                {
                    sqlStatement = new Insert(Hpd.Data.TableName,
                        new SqlData
                        {
                            {Hpd.Data.IdPart, hpdPartId},
                            {Hpd.Data.Name, chunkName},
                            {Hpd.Data.Value, param},
                        });
                }
                SqlHelper.ExecuteNonQuery(transaction, sqlStatement.ToString(), new[] { param });
            }
            else
            {
                sqlStatement = new Delete(Hpd.Data.TableName)
                {
                    Where = Hpd.Data.IdPart == hpdPartId & Hpd.Data.Name == chunkName
                };
                SqlHelper.ExecuteNonQuery(transaction, sqlStatement.ToString());
            }
        }

        /// <summary>
        /// Refuses null appearances and GUIDs that are already registered, returning false for
        /// both. Inserts a part row with category Material or Pattern and the BOM flag off, reads
        /// back the new id, adds one name row marked as main, and writes the chunks. If no id comes
        /// back it returns false without committing, so disposing the transaction ends the insert
        /// uncommitted.
        /// </summary>
        private bool RegisterAppearance(AppearanceBase appearance)
        {
            if (appearance == null)
            {
                return false;
            }
            using (IDbTransaction transaction =
                SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                Material material = appearance as Material;
                int? id = GetAppearanceId(transaction, appearance.Id);
                if (id != null)
                {
                    transaction.Commit();
                    return false;
                }
                new Insert(Hpd.Part.TableName,
                    new SqlData
                    {
                        {Hpd.Part.Guid, appearance.Id.GUIDtoString()},
                        {Hpd.Part.Version, appearance.Version},
                        {Hpd.Part.Category, (material != null ? (int) CategoryType.Material : (int) CategoryType.Pattern)},
                        {Hpd.Part.Bom, false}
                    })
                    .Execute(transaction);

                // Read right after the insert in the same transaction, so the id belongs to the
                // part row just added.
                id = SqlHelper.GetLastInsertedId(transaction);
                if (!id.HasValue)
                {
                    return false;
                }

                // A single name row with fixed manufacturer and type values, marked as the main
                // name.
                new Insert(Hpd.PartName.TableName,
                    new SqlData
                    {
                        {Hpd.PartName.IdMan, -1},
                        {Hpd.PartName.IdPart, id.Value},
                        {Hpd.PartName.Name, appearance.Name},
                        {Hpd.PartName.Type, 0},
                        {Hpd.PartName.Main, 1},
                    }).Execute(transaction);

                SerializeAppearance(transaction, id.Value, appearance);
                transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// The public material and pattern methods below only forward to the shared appearance
        /// helpers. The runtime type chooses the stored category and the chunk name.
        /// </summary>
        public bool RegisterMaterial(Material material)
        {
            return RegisterAppearance(material);
        }

        public bool RegisterPattern(Pattern pattern)
        {
            return RegisterAppearance(pattern);
        }

        public bool DeleteMaterial(Material material)
        {
            return DeleteAppearance(material);
        }

        public bool DeletePattern(Pattern pattern)
        {
            return DeleteAppearance(pattern);
        }

        public bool UpdateMaterial(Material material)
        {
            return UpdateAppearance(material);
        }

        public bool UpdatePattern(Pattern pattern)
        {
            return UpdateAppearance(pattern);
        }

        public IEnumerable<Material> GetAllMaterials()
        {
            return GetAllAppearances<Material>();
        }

        public IEnumerable<Pattern> GetAllPatterns()
        {
            return GetAllAppearances<Pattern>();
        }

        public Material GetMaterial(Guid guid)
        {
            return GetAppearance<Material>(guid);
        }

        public Pattern GetPattern(Guid guid)
        {
            return GetAppearance<Pattern>(guid);
        }

        /// <summary>
        /// Collects the category types a part number can have. AccessoryList is added when an
        /// accessory list has that name. Then the mapping categories of Hpd-backed Cpm parts with
        /// that number, for any variant, are added. Only when there is no such mapping does it fall
        /// back to mapping each Cpm part with that number and variant through MasterDataMappingList
        /// by product groups and class. A null mapping category becomes type 0, and duplicates are
        /// removed. Example: a number used by an accessory list and by a mapped part of category X
        /// gives [AccessoryList, X].
        /// </summary>
        public List<CategoryType> GetPartCategories(string partNumber, string partVariant)
        {
            var partNumberExpr = Cpm.Part.PartNumber == partNumber;
            var partNumberVariantExpr = partNumberExpr & (Cpm.Variant.VariantId == partVariant);
            var accessoryExpr = Cpm.AccessoryList.Name == partNumber;

            Select hpdParts = MasterDataSqlHelper.SelectCpmPartsWithHpd(partNumberExpr & Hpd.Mapping.CategoryType.IsNotNull(), 
                columns: Hpd.Mapping.CategoryType);

            Select cpmParts = MasterDataSqlHelper.SelectCpmParts(partNumberVariantExpr, 
                columns: new object[] {Cpm.Part.ProductTopGroup, Cpm.Part.ProductSubGroup, Cpm.Part.ProductGroup, Cpm.Part.Class});

            Select cpmAccessories = MasterDataSqlHelper.SelectAccessoryListsWithCpm(accessoryExpr, 
                columns: Cpm.AccessoryList.Name);

            var result = new List<CategoryType>();

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var accList = cpmAccessories.GetRows(transaction);
                if (accList.Any())
                {
                    result.Add(CategoryType.AccessoryList);
                }
                var hpdPartsRows = hpdParts.GetRows(transaction);
                if (!hpdPartsRows.IsNullOrEmpty())
                {
                    foreach (var data in hpdPartsRows)
                    {
                        int? category = data[Hpd.Mapping.CategoryType].SafeCastValue<int>();
                        var type = (CategoryType) (category ?? 0);
                        result.Add(type);
                    }
                }
                else
                {
                    var cpmPartsType = cpmParts.GetRows(transaction);
                    if (!cpmPartsType.IsNullOrEmpty())
                    {
                        foreach (var record in cpmPartsType)
                        {
                            var part = MasterDataPartType.FromSqlRecordCpmTable(record);
                            CategoryType type = MasterDataMappingList.Instance.Mappings
                                .GetByPartType(part)
                                .Select(mi => mi.CategoryType)
                                .FirstOrDefault();
                            result.Add(type);
                        }
                    }
                }
            }

            return result
                .Distinct()
                .ToList();
        }

        #endregion

        /// <summary>
        /// Hands out a serializable transaction on ActiveConnection, the same kind used throughout
        /// this class. The caller is responsible for committing and disposing it.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            return SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable);
        }

        /// <summary>
        /// Repairs only product-group mismatches. Any error is shown in a message box instead of
        /// being thrown.
        /// </summary>
        public void RepairAndCompress()
        {
            try
            {
                CheckProductGroupsMapping();
            }
            catch (Exception ex)
            {
                FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.OK, ex.Message, false);
            }
            // can't compress in master dataimplementation yet
        }

        /// <summary>
        /// Both chunk queries go straight to _storage, so they need a connected provider.
        /// </summary>
        public bool IsChunkCached(int fid, string name)
        {
            return _storage.IsChunkCached(fid, name);
        }

        public bool IsChunkInPermanentStorage(int fid, string name)
        {
            return _storage.IsChunkInPermanentStorage(fid, name);
        }

        /// <summary>
        /// Read from the global settings on every access, so a changed setting applies to the next
        /// GetCategories call and the next query instance.
        /// </summary>
        private CategoryViewSettings CategoryTreeLevels
        {
            get { return Core.Settings.Settings.Common.CategoryTreeLevels; }
        }

        /// <summary>
        /// Assigned by Connect and again by DatabaseCleanup. Every processor-based method
        /// dereferences it.
        /// </summary>
        public MasterDataProcessorContainer Processors { get; set; }

        /// <summary>
        /// Checks that the database is a Cpm master-data server. If INFORMATION_SCHEMA.COLUMNS has
        /// no rows at all, it tries to create the Cpm tables, and any failure there becomes
        /// FlexSecurityException. It then requires every Cpm table to exist, and the Cpm options to
        /// name the expected type string and a compatible build. Any failed check shows an error
        /// box and throws FlexSecurityException.
        /// </summary>
        private void TestMasterDataTables(IDbTransaction transaction)
        {
            int? countCpmTables = new Select(SqlFunction.Count()){From = "INFORMATION_SCHEMA.COLUMNS"}.GetFirstRecord<int>(transaction);
            if (countCpmTables == 0)
            {
                try
                {
                    Cpm.CreateCpmTables(transaction);
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to create CPM tables. \n {0}", ex);
                    throw new FlexSecurityException();
                }
            }

            if (!SqlHelper.TableExists(transaction, Cpm.Tables().Select(t => t.TableName)))
            {
                FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.OK, Singleton<LRS>.Instance["Library", "master_data_not_found", "This is not master data server"], false);
                throw new FlexSecurityException();
            }

            // The option values are cast to string, so a non-string value throws, and duplicate
            // option names make ToDictionary throw.
            var options = new Select(Cpm.Option.Name, Cpm.Option.Value)
                {
                    From = Cpm.Option.TableName
                }
                .GetRecords(transaction)
                .ToDictionary(r => (string)r[Cpm.Option.Name], r => (string)r[Cpm.Option.Value]);
            string cpmType = options.GetString(Cpm.OptionsNames.Type);
            // A missing build or minor build counts as 0, which the compatibility check below
            // rejects.
            int cpmBuild = options.GetValueCast<int>(Cpm.OptionsNames.Build) ?? 0;
            int cpmMinorBuild = options.GetValueCast<int>(Cpm.OptionsNames.MinorBuild) ?? 0;

            if (string.IsNullOrEmpty(cpmType) || cpmType != @"QUADATO.PartsManagement" || !CheckCpmCompatibilityVersion(cpmBuild, cpmMinorBuild))
            {
                FlexMessageBox.ShowText(FlexMessageBox.Type.Error, FlexMessageBox.Buttons.OK, Singleton<LRS>.Instance["Library", "master_data_not_found", "This is not master data server"], false);
                throw new FlexSecurityException();
            }
        }

        /// <summary>
        /// Accepts build 136 from minor build 40 upward, and build 137 with any minor build. Every
        /// other build, older or newer, is rejected. Examples: 136/39 gives false, 136/40 gives
        /// true, 138/0 gives false.
        /// </summary>
        private bool CheckCpmCompatibilityVersion(int build, int minorBuild)
        {
            if (build == 136)
            {
                return minorBuild >= 40;
            }
            if (build == 137)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when every Hpd table exists.
        /// </summary>
        private bool TestHpdTables(IDbTransaction transaction)
        {
            return SqlHelper.TableExists(transaction, Hpd.Tables().Select(t => t.TableName));
        }

        /// <summary>
        /// True only when not a single Hpd table exists. An empty table list also gives true.
        /// </summary>
        private bool TestNoHpdTableCreated(IDbTransaction transaction)
        {
            return Hpd.Tables().All(t => !SqlHelper.TableExists(transaction, t.TableName));
        }

        /// <summary>
        /// Works out the upgrade kind from the stored version. Below the current library version
        /// the Low flag is set; below 6005 the High flag is set too. From 6005 on, parts other than
        /// materials, patterns and accessory lists are checked by props and data version. A part
        /// with PropsVersion above 9003 or DataVersion above 9006 stops the library from opening. A
        /// part below either value sets High. Example: 9003/9006 matches neither query, while
        /// 9002/9006 sets High.
        /// </summary>
        private void Upgrade()
        {
            var upgradeType = UpgradeType.None;

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                int version = GetLibraryVersion(transaction);

                if (version < MasterDataProviderConstants.LibraryVersion)
                {
                    upgradeType |= UpgradeType.Low;
                }

                if (version < 6005)
                {
                    upgradeType |= UpgradeType.High;
                }
                else
                {
                    // Test existence of parts which would be problematic for upgrade - massive data loss can occur if parts are removed...
                    var callcenterParts = new Select
                    {
                        From = Hpd.Part.TableName,
                        Top = 1,
                        Where = Hpd.Part.Category != (int)CategoryType.Material &
                                Hpd.Part.Category != (int)CategoryType.Pattern &
                                Hpd.Part.Category != (int)CategoryType.AccessoryList &
                                ((Hpd.Part.PropsVersion > 9003) | (Hpd.Part.DataVersion > 9006))
                    }.GetRows(transaction);

                    // Committing before the message box releases the serializable transaction's
                    // locks while the dialog waits for the user.
                    if (!callcenterParts.IsNullOrEmpty())
                    {
                        transaction.Commit();
                        FlexMessageBox.Error(@"Library", @"Libopen-ov", version.ToString());
                        throw new LibraryProviderWrongVersionException();
                    }

                    var nonCallcenterParts = new Select
                    {
                        From = Hpd.Part.TableName,
                        Top = 1,
                        Where = Hpd.Part.Category != (int)CategoryType.Material &
                                Hpd.Part.Category != (int)CategoryType.Pattern &
                                Hpd.Part.Category != (int)CategoryType.AccessoryList &
                                ((Hpd.Part.PropsVersion < 9003) | (Hpd.Part.DataVersion < 9006))
                    }.GetRows(transaction);

                    if (!nonCallcenterParts.IsNullOrEmpty())
                    {
                        upgradeType |= UpgradeType.High;
                    }
                }

                transaction.Commit();
            }

            // When TestFlag reports a flagged upgrade, two host applications named by
            // ApplicationInfo.ApplicationName are refused, and so is a read-only library.
            // Otherwise the dialog runs UpgradeVersion, and Cancel aborts the connection.
            if (upgradeType.TestFlag(UpgradeType.Both))
            {
                if ((ApplicationInfo.ApplicationName == @"HStudio") || (ApplicationInfo.ApplicationName == @"Api"))
                {
                    throw new LibraryProviderWrongVersionException(ActiveConnection.AditionalInfo.GetString(AdditionalInfoKeys.DbName));
                }

                if (IsLibraryReadOnly)
                {
                    throw new LibraryProviderPermissionException(
                        ActiveConnection.AditionalInfo.GetString(AdditionalInfoKeys.DbName));
                }

                _upgradeForm = new UpgradeLibraryForm(UpgradeVersion, upgradeType, ActiveConnection);

                // Cancel == Abort - library not supported
                if (_upgradeForm.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    throw new LibraryProviderWrongVersionException(ActiveConnection.AditionalInfo.GetString(AdditionalInfoKeys.DbName));
                }
            }
        }

        /// <summary>
        /// Creates the standard Hpd tables and replaces the mapping table with an explicit
        /// definition. That definition has a GUID primary key, a unique Cpm part id and variant
        /// pair, product-group columns and a category type. It then creates the accessory-list
        /// mapping table and seeds DbConfig with the current library version and a last update of
        /// 0, so a new library starts at the current version.
        /// </summary>
        private void CreateHpdTables(IDbTransaction transaction)
        {
            Hpd.CreateHpdTables(transaction);
            
            SqlHelper.DropIfExists(transaction, Hpd.Mapping.TableName);
            // The unique constraint means one Cpm part variant maps to at most one Hpd GUID.
            SqlHelper.ExecuteNonQuery(transaction,
                "CREATE TABLE " +
                Hpd.Mapping.TableName + " (" +
                Hpd.Mapping.Guid.Column + " CHAR(32) NOT NULL DEFAULT NULL," +
                Hpd.Mapping.CpmPartId.Column + " INT NOT NULL DEFAULT NULL," +
                Hpd.Mapping.CpmVariantId.Column + " NVARCHAR(3) NOT NULL DEFAULT NULL," +
                Hpd.Mapping.ProductTopGroup.Column + " SMALLINT NULL," +
                Hpd.Mapping.ProductGroup.Column + " SMALLINT NULL," +
                Hpd.Mapping.ProductSubGroup.Column + " SMALLINT NULL," +
                Hpd.Mapping.CategoryType.Column + " INT NOT NULL," +
                "PRIMARY KEY (" + Hpd.Mapping.Guid.Column + ")," +
                "CONSTRAINT " + Hpd.Mapping.CpmPartId.Column + "_" + Hpd.Mapping.CpmVariantId.Column + " UNIQUE (" + Hpd.Mapping.CpmPartId.Column + ", " + Hpd.Mapping.CpmVariantId.Column + ")" +
                ")");
            
            Hpd.CreateMappingAccessoryListTable(transaction);

            new Insert(Hpd.DbConfig.TableName,
                new SqlData
                {
                    {Hpd.DbConfig.Version, MasterDataProviderConstants.LibraryVersion},
                    {Hpd.DbConfig.LastUpdate, 0},
                })
                .Execute(transaction);
        }

        /// <summary>
        /// The last-update mark is written by the part processor inside the caller's transaction.
        /// </summary>
        private void SaveLastUpdate(IDbTransaction transaction)
        {
            Processors.PartProcessor.SaveLastUpdate(transaction);
        }

        /// <summary>
        /// Finds mapped parts whose stored product top group, group or subgroup differs from the
        /// Cpm part's current values. Each one is read again from master data. Only parts that can
        /// no longer be read have their Hpd data deleted, links included; a row without a usable
        /// GUID and version is only logged. Mismatched parts that still load are left unchanged.
        /// </summary>
        private void CheckProductGroupsMapping()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                var parts = new Select(Hpd.Part.Guid, Hpd.Part.Version)
                {
                    From = Hpd.Mapping.TableName,
                    Join = new Join(Cpm.Part.TableName, Hpd.Mapping.CpmPartId, Cpm.Part.Id)
                        .JoinTo(Cpm.Variant.TableName, Hpd.Mapping.CpmVariantId == Cpm.Variant.VariantId & Cpm.Part.Id == Cpm.Variant.Id)
                        .JoinTo(Hpd.Part.TableName, Hpd.Mapping.Guid, Hpd.Part.Guid),
                    Where =
                        (Hpd.Mapping.ProductTopGroup != Cpm.Part.ProductTopGroup) |
                        (Hpd.Mapping.ProductGroup != Cpm.Part.ProductGroup) |
                        (Hpd.Mapping.ProductSubGroup != Cpm.Part.ProductSubGroup),
                }.GetRows(transaction);

                if (parts.Count() == 0)
                {
                    transaction.Commit();
                    return;
                }

                Log.Write(@"MasterData: Fixing {0} mismatched mappings.".FormatMe(parts.Count()));
                foreach (var part in parts)
                {
                    string guid = (string)part[Hpd.Part.Guid];
                    int? version = part[Hpd.Part.Version].SafeCastValue<int>();
                    var genericPart = version.HasValue ? new GUIDVer(guid, version.Value) : GUIDVer.Empty;

                    if ((genericPart.isValid() ? Processors.PartProcessor.GetPartFromMasterData(transaction, genericPart.GUID) : null) == null)
                    {
                        Log.WriteVerbose($@"Removing part {guid} v{version.ToStringEx(@"NULL")} completely");
                        if (genericPart.isValid())
                        {
                            DeleteHpdData(transaction, genericPart.GUID, null, true);
                        }
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Wraps the transactional overload in its own committed transaction, for steps that only
        /// record a new version.
        /// </summary>
        private void SetLibraryVersion(int version)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                SetLibraryVersion(version, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The update has no where clause, so every DbConfig row gets the new version.
        /// GetLibraryVersion reads only the first row.
        /// </summary>
        private void SetLibraryVersion(int version, IDbTransaction transaction)
        {
            new Update(Hpd.DbConfig.TableName, new SqlData {{Hpd.DbConfig.Version, version}}).Execute(transaction);
        }

        /// <summary>
        /// A missing DbConfig row or a null version is treated as a wrong-version library and
        /// throws.
        /// </summary>
        private int GetLibraryVersion(IDbTransaction transaction)
        {
            int? version = new Select(Hpd.DbConfig.Version){Top = 1, From = Hpd.DbConfig.TableName}.GetFirstRecord<int>(transaction);

            if (version == null)
            {
                throw new LibraryProviderWrongVersionException();
            }

            return (int)version;
        }

        /// <summary>
        /// Only reads, so it returns without committing, and disposing the transaction ends it.
        /// </summary>
        private int GetLibraryVersion()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                return GetLibraryVersion(transaction);
            }
        }

        /// <summary>
        /// Callback run by the upgrade dialog. It runs the low-level steps, then the high-level
        /// steps, as the flags ask. Afterwards the stored version must equal the current library
        /// version, or the upgrade fails. The dialog is told whether it succeeded on both paths,
        /// and exceptions are logged and rethrown.
        /// </summary>
        private void UpgradeVersion(UpgradeType upgradeType)
        {
            try
            {
                if (upgradeType.HasFlag(UpgradeType.Low))
                {
                    LowLevelUpgrade();
                }

                if (upgradeType.HasFlag(UpgradeType.High))
                {
                    HighLevelUpgrade();
                }

                using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
                {
                    if (GetLibraryVersion(transaction) != MasterDataProviderConstants.LibraryVersion)
                    {
                        RedPillMod.Fail("developer.three", "Database upgrade was unsuccessful. Database version doesn't match with current version (missing upgrade handler?).");
                        throw new LibraryProviderWrongVersionException();
                    }
                    transaction.Commit();
                }

                _upgradeForm.Finish(true);
            }
            catch (Exception ex)
            {
                _upgradeForm.Finish(false);
                Log.WriteException(ex);
                throw;
            }
        }

        /// <summary>
        /// Re-saves part data through the upgrade manager taken from the IoC container. Only parts
        /// other than materials, patterns and accessory lists whose props and data versions the
        /// manager flags are loaded; unreadable ones lose their Hpd data. Each loaded part goes
        /// through FullUpgrade, which can return extra parts, and those are upgraded in later
        /// rounds. Renamed parts are recorded from old name to new, for the link rename pass.
        /// </summary>
        private void HighLevelUpgrade()
        {
            IDataUpgradeManager upgradeManager = SimpleIoCContainer.GetInstance<IDataUpgradeManager>();
            upgradeManager.PrepareForUpgrade();

            List<SqlData> partsData;
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                partsData = new Select(Hpd.Part.Guid, Hpd.Part.Version, Hpd.Part.PropsVersion, Hpd.Part.DataVersion)
                    {
                        From = Hpd.Part.TableName,
                        Where = 
                            (Hpd.Part.Category != (int)CategoryType.Material) &
                            (Hpd.Part.Category != (int)CategoryType.Pattern) & 
                            (Hpd.Part.Category != (int)CategoryType.AccessoryList)
                    }
                    .GetRows(transaction)
                    .Where(r => upgradeManager.RequiresUpdate((int) r[Hpd.Part.PropsVersion], (int) r[Hpd.Part.DataVersion]))
                    .ToList();
                transaction.Commit();
            }

            var additionalParts = new List<GenericPart>();
            var tmpAdditionalParts = new List<GenericPart>();
            var nameChangedParts = new Dictionary<string, string>();

            // The progress index carries over from the loading pass, so later passes keep moving
            // the bar forward.
            var (tmpParts, idx) = GetParts(partsData);
            
            bool anyCallcenterParts = tmpParts.Any(part => part.DataVersion < 9006);
            // The progress maximum counts one pass for loading and one for upgrading, plus the
            // link rename pass when it will run. Example: 10 rows give 20, or 30 when any part has
            // a DataVersion below 9006.
            int rounds = anyCallcenterParts ? 3 : 2;

            _upgradeForm.SetMaximum(rounds * partsData.Count);
            _upgradeForm.SetProgressValue(0);

            foreach (GenericPart part in tmpParts)
            {
                string beforeName = part.Name;
                var upgracePartData = new UpgradePartData(part);
                var newParts = upgradeManager.FullUpgrade(upgracePartData, this);
                if (newParts.Count > 0)
                {
                    additionalParts.AddRange(newParts);
                    // Grows the maximum by the number of new parts minus one. Example: 3 new parts
                    // add 2 steps.
                    _upgradeForm.SetMaximum(_upgradeForm.GetMaximum() + newParts.Count - 1);
                }

                if (part.Name != beforeName)
                {
                    nameChangedParts[beforeName] = part.Name;
                }

                _upgradeForm.SetProgressValue(idx++);
            }
            // Parts created in one round are upgraded in the next. The loop ends only after a
            // round produces no new parts, and every part handled is also added to tmpParts.
            while (additionalParts.Any())
            {
                tmpAdditionalParts.Clear();
                foreach (GenericPart part in additionalParts)
                {
                    tmpParts.Add(part);
                    var upgracePartData = new UpgradePartData(part);
                    var upgradedParts = upgradeManager.FullUpgrade(upgracePartData, this);
                    tmpAdditionalParts.AddRange(upgradedParts);
                    _upgradeForm.SetProgressValue(idx++);
                }
                additionalParts.Clear();
                additionalParts.AddRange(tmpAdditionalParts);
            }

            if (anyCallcenterParts)
            {
                ChangeNamesOfLinks(idx, tmpParts, nameChangedParts);
            }
        }

        /// <summary>
        /// Changes the part name of each Callcenter-type link whose target was renamed during the
        /// upgrade. Only parts that had such a link have Registered cleared and are saved again,
        /// each through UpdatePart in its own transaction. The progress bar advances once per part
        /// either way.
        /// </summary>
        private void ChangeNamesOfLinks(int idx, List<GenericPart> allParts, Dictionary<string, string> changedNamesOldToNew)
        {
            foreach (var part in allParts)
            {
                bool changed = false;
                foreach (var link in part.Links.Where(l => l.Type == LinkType.Callcenter))
                {
                    if (changedNamesOldToNew.TryGetValue(link.PartName, out string value))
                    {
                        link.PartName = value;
                        changed = true;
                    }
                }

                if (changed)
                {
                    part.Registered = false;
                    UpdatePart(part);
                }

                _upgradeForm.SetProgressValue(idx++);
            }
        }

        /// <summary>
        /// Loads each listed GUID and version through GetPart. A part that cannot be read has its
        /// Hpd data deleted in a separate committed transaction, so the later passes never see it.
        /// Returns the loaded parts and the next progress index, which starts at 1 and goes up by
        /// one per row.
        /// </summary>
        private (List<GenericPart>, int) GetParts(List<SqlData> partsData)
        {
            var tmpParts = new List<GenericPart>();
            int idx = 1;
            foreach (SqlData partData in partsData)
            {
                var guidVer = new GUIDVer(partData[Hpd.Part.Guid] as string, (int) partData[Hpd.Part.Version]);
                GenericPart part = GetPart(guidVer);
                if (part != null)
                {
                    tmpParts.Add(part);
                }
                else
                {
                    Log.Warn($@"CPM Highlevel upgrade: Removing HpD portion of unreadable part {guidVer.ToString()}");
                    using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
                    {
                        DeleteHpdData(transaction, guidVer.GUID, null, true);
                        transaction.Commit();
                    }
                }
                _upgradeForm.SetProgressValue(idx++);
            }

            return (tmpParts, idx);
        }

        /// <summary>
        /// Runs, in ascending order, every step above the version read once at the start. Example:
        /// a library at 9010 runs only the steps from 9011 on. Steps without schema changes only
        /// record the new version. The others change schema or data and set the version in their
        /// own committed transaction, so a failure stops with the last completed step's version
        /// stored. Exceptions are logged and rethrown.
        /// </summary>
        private void LowLevelUpgrade()
        {
            try
            {
                int version = GetLibraryVersion();

                //used for upgrading prior to CPM CAL -> CPM HpD
                if (version < 6003)
                {
                    UpgradeVersion_6002To6003();
                }
                if (version < 6004)
                {
                    SetLibraryVersion(6004);
                }
                if (version < 6005)
                {
                    UpgradeVersion_6004To6005();
                }
                if (version < 6006)
                {
                    SetLibraryVersion(6006);
                }
                if (version < 6007)
                {
                    SetLibraryVersion(6007);
                }
                if (version < 7000)
                {
                    SetLibraryVersion(7000);
                }
                if (version < 7001)
                {
                    SetLibraryVersion(7001);
                }
                if (version < 8000)
                {
                    SetLibraryVersion(8000);
                }
                if (version < 8001)
                {
                    SetLibraryVersion(8001);
                }
                if (version < 9000)
                {
                    SetLibraryVersion(9000);
                }
                if (version < 9001)
                {
                    UpgradeVersion_9000To9001();
                }
                if (version < 9002)
                {
                    SetLibraryVersion(9002);
                }
                if (version < 9003)
                {
                    UpgradeVersion_9002To9003();
                }
                if (version < 9004)
                {
                    SetLibraryVersion(9004);
                }
                if (version < 9005)
                {
                    SetLibraryVersion(9005);
                }
                if (version < 9006)
                {
                    UpgradeVersion_9005To9006();
                }
                if (version < 9007)
                {
                    SetLibraryVersion(9007);
                }
                if (version < 9008)
                {
                    SetLibraryVersion(9008);
                }
                if (version < 9009)
                {
                    UpgradeVersion_9008To9009();
                }
                if (version < 9010)
                {
                    SetLibraryVersion(9010);
                }
                if (version < 9011)
                {
                    SetLibraryVersion(9011);
                }
                if (version < 9012)
                {
                    UpgradeVersion_9011To9012();
                }
                if (version < 9013)
                {
                    UpgradeVersion_9012To9013();
                }
                if (version < 9014)
                {
                    UpgradeVersion_9013To9014();
                }
                if (version < 9015)
                {
                    UpgradeVersion_9014To9015();
                }
                // Set when the 9016 step has just run, because that step already calls
                // ChangeHpdLinksStructure. The 9019 step then only records its version instead of
                // changing the link structure a second time.
                bool executedSomeCpmUpgradeNewVersion = false;
                if (version < 9016)
                {
                    // Column creation, the link structure change and the link import share one
                    // transaction, so they commit or fail together. ChangeHpdLinksStructure must
                    // come first because the import reads and writes links by the part name and
                    // variant columns it adds.
                    using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
                    {
                        SqlCommonDbUpgrades.CreateSomeCpmColumns(transaction);
                        this.ChangeHpdLinksStructure(transaction);
                        executedSomeCpmUpgradeNewVersion = true;
                        UpgradeVersion_9015To9016(transaction);
                        transaction.Commit();
                    }
                }
                if (version < 9017)
                {
                    SetLibraryVersion(9017);
                }
                if (version < 9018)
                {
                    UpgradeVersion_9017To9018();
                }
                if (version < 9019)
                {
                    if (executedSomeCpmUpgradeNewVersion)
                    {
                        SetLibraryVersion(9019);
                    }
                    else
                    {
                        UpgradeVersion_9018To9019();
                    }
                }
                if (version < 9020)
                {
                    SetLibraryVersion(9020);
                }
                if (version < 9021)
                {
                    SetLibraryVersion(9021);
                }
                if (version < 9022)
                {
                    UpgradeVersion_9021To9022();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Checks for duplicate properties and corrects property definitions from the current list,
        /// sending progress messages to the verbose log, and commits together with version 6003.
        /// </summary>
        private void UpgradeVersion_6002To6003()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(6003);
                //get all properties and correct names in db
                SqlServerInternal.CheckPropertyDuplicates(transaction, Hpd);
                SqlServerInternal.CorrectPropertyDefinitions(transaction, GetAllProperties(transaction), Hpd, null, msg => DebugWrite_Upgrade(msg));
                SetLibraryVersion(6003, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds the data version columns to the part table. Upgrade queries PropsVersion and
        /// DataVersion only for libraries at 6005 or above.
        /// </summary>
        private void UpgradeVersion_6004To6005()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(6005);
                SqlUpdateHelper.AddDataVersions(transaction, Hpd.Part.TableName);
                SetLibraryVersion(6005, transaction);
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Adds the LastCheckedModifiedDate column to the part table and records 9001 in the same
        /// transaction.
        /// </summary>
        private void UpgradeVersion_9000To9001()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9001);
                SqlUpdateHelper.AddNewDateTimeColumn(transaction, Hpd.Part.TableName, Hpd.Part.LastCheckedModifiedDate.Column);
                SetLibraryVersion(9001, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds the Valid column that InvalidatePart later sets to false.
        /// </summary>
        private void UpgradeVersion_9002To9003()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9003);
                SqlUpdateHelper.AddNewBoolColumn(transaction, Hpd.Part.TableName, Hpd.Part.Valid.Column);
                SetLibraryVersion(9003, transaction);
                transaction.Commit();
            }
        }

        private void UpgradeVersion_9005To9006()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9006);
                // The new id column (id) is not in the hpd tables schema yet, so we can just test for the existence of the column and 
                // rename it if necessary. The columns of the non-main tables will be migrated later, so we can't test/rename them now.
                var hpdColumns = Processors.PartProcessor.GetSchema(transaction, Hpd.Part);
                // Renames the column only when the old name is still present, so a part table that
                // already uses the new name just records 9006.
                if (hpdColumns.Any(col => col.Column == @"hpd_id"))
                {
                    RenameTableColumn(transaction, Hpd.Part.TableName, @"hpd_id", Hpd.Part.Id.Column);
                }
                SetLibraryVersion(9006, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds primary keys through the shared upgrade helper and records 9009 in the same
        /// transaction.
        /// </summary>
        private void UpgradeVersion_9008To9009()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9009);
                SqlCommonDbUpgrades.AddPrimaryKeysToHpdDataAndHpdDbConfigAndHpdPartTag(transaction, Hpd);
                SetLibraryVersion(9009, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// For each Hpd-backed Cpm part mapped to the special-parts category, sets the product
        /// subgroup to Special in both the Cpm part row and the mapping row. Both sides then hold
        /// the same value, which CheckProductGroupsMapping compares. Rows with another category or
        /// no Cpm part id are skipped.
        /// </summary>
        private void UpgradeVersion_9011To9012()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                this.DebugWrite_UpgradeStart(9012);

                var select = MasterDataSqlHelper.SelectCpmPartsWithHpd();
                select.Columns = new TableColumnKey[] {TableList.HpdCpm.Mapping.CategoryType, TableList.Cpm.Part.Id};
                var data = select.GetRows(transaction);

                foreach (var row in data)
                {
                    var catType = row[Hpd.Mapping.CategoryType].SafeCastValue<int>();
                    if (catType != (int)CategoryType.ProductGroup_SpecialParts)
                    {
                        continue;
                    }
                    var cpmPartId = row[Cpm.Part.Id].SafeCastValue<int>();
                    if (cpmPartId == null)
                    {
                        continue;
                    }

                    var exprPartId = Cpm.Part.Id == cpmPartId.Value;
                    this.Processors.PartProcessor.SaveTableColumn(transaction, exprPartId, Cpm.Part.ProductSubGroup, ProductSubGroups.Special);

                    var exprMappingId = Hpd.Mapping.CpmPartId == cpmPartId.Value;
                    this.Processors.PartProcessor.SaveTableColumn(transaction, exprMappingId, Hpd.Mapping.ProductSubGroup, ProductSubGroups.Special);
                }

                SetLibraryVersion(9012, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds a variant column of length 3 to the part table, matching the NVARCHAR(3) variant id
        /// in the mapping table.
        /// </summary>
        private void UpgradeVersion_9012To9013()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9013);
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(transaction, Hpd.Part.TableName, Hpd.Part.Variant.Column, 3, null, true);
                SetLibraryVersion(9013, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates the accessory-list mapping table. CreateHpdTables makes the same call, so a new
        /// library already has the table.
        /// </summary>
        private void UpgradeVersion_9013To9014()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9014);
                Hpd.CreateMappingAccessoryListTable(transaction);
                SetLibraryVersion(9014, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds placement and a primary key through the shared upgrade helper, and records 9015 in
        /// the same transaction.
        /// </summary>
        private void UpgradeVersion_9014To9015()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9015);
                SqlCommonDbUpgrades.AddPlacementAndPrimaryKey(transaction, this.Hpd);
                SetLibraryVersion(9015, transaction);
                transaction.Commit();
            }
        }

        private void UpgradeVersion_9015To9016(IDbTransaction trans)
        {
            // This function changes the structure of links - it changes the way of the connection between parent
            // part and its children from connection by part GUIDs to connection by the part names and variants.
            DebugWrite_UpgradeStart(9016);

            // Loads every part other than materials, patterns and accessory lists, joined with its
            // mapping and Cpm part number. Parts are later grouped by that number, so all GUIDs
            // sharing a Cpm part number get one merged link set.
            var genericParts = new Select(Hpd.Part.Guid, Hpd.Part.Version, Hpd.Part.Id, Hpd.Mapping.CpmPartId, Hpd.Mapping.CpmVariantId, Cpm.Part.PartNumber)
            {
                From = Hpd.Part.TableName,
                Join = new Join(Hpd.Mapping.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid)
                        .JoinTo(Cpm.Part.TableName, Hpd.Mapping.CpmPartId, Cpm.Part.Id),
                Where = 
                    Hpd.Part.Category != (int)CategoryType.Material &
                    Hpd.Part.Category != (int)CategoryType.Pattern & 
                    Hpd.Part.Category != (int)CategoryType.AccessoryList,
            }.GetRows(trans);

            // Loads the old required and required-if-used Hpd links, joined to the Cpm part and
            // mapping by name and variant. Links with a negative count are dropped.
            var allHpdLinks =
                new Select(Hpd.Link.IdParent, Hpd.Link.PartName, Hpd.Link.Variant, Hpd.Link.Count, Hpd.Link.Type,
                    Hpd.Link.Unit, Hpd.Link.Placement,
                    Hpd.Mapping.CpmPartId, Hpd.Mapping.Guid)
                    {
                        From = Hpd.Link.TableName,
                        Join = new Join(Cpm.Part.TableName, Hpd.Link.PartName, Cpm.Part.PartNumber)
                            .JoinTo(Hpd.Mapping.TableName, Cpm.Part.Id == Hpd.Mapping.CpmPartId & Hpd.Link.Variant == Hpd.Mapping.CpmVariantId),
                        Where = Hpd.Link.Type == (int)LinkType.Required | Hpd.Link.Type == (int)LinkType.RequiredIfUsed
                    }
                    .GetRows(trans)
                    .Select(LinkItem.FromHpdData)
                    .Where(link => link.Count >= 0)
                    .ToList();

            var allCpmLinks = new List<LinkItem>();
            var allCpmAccListLinks = new List<LinkItem>();
            // Loads all Cpm accessory positions and splits them into links to accessory lists and
            // links to parts.
            MasterDataSqlHelper.SelectCpmLinks(null)
                .GetRows(trans)
                .Select(LinkItem.FromCpmData)
                .ForEach(link =>
                {
                    if (link.LinkCategory == LinkCategory.AccessoryList)
                    {
                        allCpmAccListLinks.Add(link);
                    }
                    else
                    {
                        allCpmLinks.Add(link);
                    }
                });

            foreach (var parts in genericParts.GroupBy(gp => gp[Cpm.Part.PartNumber].SafeCastRef<string>()).WhereNotNull().ToList())
            {
                var tmpParts = parts.ToList();
                if (tmpParts.IsEmpty())
                {
                    continue;
                }
                // Holds the Hpd part ids of the group; rows without an id are left out.
                var guids = tmpParts.Select(gp =>
                {
                    var id = gp[Hpd.Part.Id].SafeCastValue<int>();
                    return id == null ? -1 : id.Value;
                })
                    .Where(id => id != -1)
                    .ToList();

                var guidVers = tmpParts.Select(gp =>
                {
                    string guid = gp[Hpd.Part.Guid].SafeCastRef<string>();
                    int version = gp[Hpd.Part.Version].SafeCastValue<int>() ?? -1;
                    return new GUIDVer(guid, version);
                })
                    .WhereNotNull()
                    .ToList();

                // One list of old links per Hpd part in the group. The loop below merges these
                // lists into a single set.
                var links = guids.Select(id => allHpdLinks.Where(link => link.HpdParentId == id).ToList()).ToList();
                var childLinks = new List<LinkItem>();

                // Takes the first link still left and gathers every link in every list with the
                // same part name and variant. It adds one merged result to childLinks and removes
                // the whole group from all lists, so each name and variant pair is handled once.
                while (links.Any())
                {
                    if (links[0].IsEmpty())
                    {
                        links.RemoveAt(0);
                        continue;
                    }
                    var link = links[0][0];
                    // get all links with same partname and variant
                    var lst = links.SelectMany(gr => gr.Where(it => it.PartName == link.PartName && it.Variant == link.Variant)).WhereNotNull().ToList();
                    // get max count link
                    if (link.Unit == LinkUnitAccessories)
                    {
                        //get max p and op links
                        var pLink = lst.Where(l => l.Required).DefaultIfEmpty()
                            .Aggregate((l1, l2) => l1?.Count > l2?.Count ? l1 : l2);
                        // DefaultIfEmpty adds a single null element when no link of that kind
                        // exists, and Aggregate then returns it unchanged, so pLink or opLink is
                        // null in that case.
                        var opLink = lst.Where(l => !l.Required).DefaultIfEmpty()
                            .Aggregate((l1, l2) => l1?.Count > l2?.Count ? l1 : l2);

                        // For accessory-unit links, the largest required count and the largest
                        // optional count are kept, and the optional link keeps only what exceeds
                        // the required one. Example: required 2 and optional 5 give required 2
                        // plus optional 3. Required 2 and optional 2 give only required 2.
                        if (pLink != null && opLink != null)
                        {
                            childLinks.Add(pLink);
                            opLink.Count -= pLink.Count;
                            if (opLink.Count > 0)
                            {
                                childLinks.Add(opLink);
                            }
                        }
                        else if (pLink != null)
                        {
                            childLinks.Add(pLink);
                        }
                        else if (opLink != null)
                        {
                            childLinks.Add(opLink);
                        }
                    }
                    else
                    {
                        // For other units, the link with the highest count is kept and marked
                        // required if any link in the group was required. Example: counts 1
                        // (required) and 4 (optional) give count 4, required.
                        bool required = lst.Any(l => l.Required);
                        var maxCountLink = lst.Aggregate((l1, l2) => l1.Count > l2.Count ? l1 : l2);
                        maxCountLink.Required = required;
                        childLinks.Add(maxCountLink);
                    }
                    links.ForEach(gr => gr.RemoveAll(it => it.PartName == link.PartName && it.Variant == link.Variant));
                }

                // The Cpm part id is taken from the group's first row and selects the Cpm
                // positions whose parent is that part.
                int cpmPartId = tmpParts[0][Hpd.Mapping.CpmPartId].SafeCastValue<int>() ?? -1;
                var cpmLinks = allCpmLinks.Where(link => link.CpmParentId == cpmPartId).ToList();
                var cpmAccListLinks = allCpmAccListLinks.Where(link => link.CpmParentId == cpmPartId).ToList();
                // Groups with no links of any kind are skipped, so those parts keep their stored
                // links.
                if (childLinks.IsEmpty() && cpmLinks.IsEmpty() && cpmAccListLinks.IsEmpty())
                {
                    continue;
                }

                // Convert childlinks
                var tmpChildLinks = childLinks
                    .SelectMany(link =>
                    {
                        // Accessory-unit links are expanded into count copies of count 1, so each
                        // can be matched against one Cpm position. Example: count 3 becomes three
                        // single entries, and the int cast drops any fraction. Other links pass
                        // through Enumerate.
                        if (link.Unit == LinkUnitAccessories)
                        {
                            return Enumerable.Repeat(0, (int) link.Count).Select(_ => link.CloneAsSingleEntry());
                        }
                        return link.Enumerate();
                    }).ToList();
                var newChildLinks = new List<LinkItem>();
                // Pairs each Hpd link with at most one Cpm link of the same name and variant,
                // preferring one with the same required flag, because the OrderBy key puts it
                // first (false sorts before true). A pair becomes required if either side is, and
                // takes the Cpm placement. Once either list runs out, the rest of both lists is
                // kept as it is.
                while (tmpChildLinks.Any() || cpmLinks.Any())
                {
                    if (tmpChildLinks.IsEmpty() || cpmLinks.IsEmpty())
                    {
                        newChildLinks.AddRange(tmpChildLinks);
                        newChildLinks.AddRange(cpmLinks);
                        break;
                    }
                    var hpdLink = tmpChildLinks[0];
                    tmpChildLinks.RemoveAt(0);
                    // find similar links in cpm links
                    var sameNamedLinks = cpmLinks
                        .Where(l => l.PartName == hpdLink.PartName && l.Variant == hpdLink.Variant)
                        .OrderBy(l => hpdLink.Required ? !l.Required : l.Required)
                        .ToList();
                    if (sameNamedLinks.Any())
                    {
                        var cpmLink = sameNamedLinks[0];
                        hpdLink.Required |= cpmLink.Required;
                        hpdLink.Placement = cpmLink.Placement;
                        cpmLinks.Remove(cpmLink);
                    }
                    newChildLinks.Add(hpdLink);
                }
                // Cpm accessory-list links are added without matching, since no Hpd link list
                // holds accessory lists.
                newChildLinks.AddRange(cpmAccListLinks);

                string partName = tmpParts[0][Cpm.Part.PartNumber].SafeCastRef<string>();
                // Removes part links that point at the group's own part number, so a part is not
                // listed as its own child.
                newChildLinks.RemoveAll(link => link.PartName == partName && link.LinkCategory == LinkCategory.Part);

                //update hpd guid from db
                var linksWithoutGuid = newChildLinks.Where(link => link.HpdGuid == null);
                // Links from Cpm carry no GUID, so each child is looked up: accessory lists by
                // name, parts by number and variant. A child that cannot be found gets the
                // empty-GUID constant. A part child that has a BOM unit but is linked in accessory
                // units is switched to the piece unit with count 1/1000.
                foreach (var link in linksWithoutGuid)
                {
                    GenericPart childPart;
                    if (link.LinkCategory == LinkCategory.AccessoryList)
                    {
                        var selectClause = new Select { Where = Cpm.AccessoryList.Name == link.PartName};
                        childPart = Processors.AccessoryProcessor.GetAllAccessoryLists(trans, false, selectClause).FirstOrDefault();
                    }
                    else
                    {
                        var childData = MasterDataSqlHelper.SelectCpmPartsWithHpd(Cpm.Part.PartNumber == link.PartName & Cpm.Variant.VariantId == link.Variant, 1).GetRow(trans);
                        childPart = Processors.PartProcessor.GetPartFromMasterData(trans, childData, false);
                    }
                    if (childPart == null)
                    {
                        link.HpdGuid = Core.Constants.Constants.EmptyGuid;
                        continue;
                    }
                    link.HpdGuid = childPart.GuidVer.GUID;
                    if (childPart.PartType != CategoryType.AccessoryList)
                    {
                        if (childPart.HasBomUnit && link.Unit == LinkUnitAccessories)
                        {
                            link.Unit = (int)UNIT.Piece;
                            link.Count = 1/1000d;
                        }
                    }
                }

                // Groups equal links; LinkItem.Equals compares name, variant, placement, required
                // flag and category but not count. A group of accessory-unit or accessory-list
                // links collapses to its first link, with Count set to the group size; other
                // groups keep all their members. Example: three single accessory entries with the
                // same child and placement become one link of count 3.
                var tmpLinks = newChildLinks
                    .GroupBy(link => link)
                    .SelectMany(gr =>
                    {
                        var l = gr.First();
                        if (l.Unit == LinkUnitAccessories || l.LinkCategory == LinkCategory.AccessoryList)
                        {
                            l.Count = gr.Count();
                            return l.Enumerate();
                        }
                        return gr;
                    }).ToList();

                // Each link becomes a GUIDVerLinkEntry that points at the newest version of the
                // child, typed Required or RequiredIfUsed, with an empty placement when none is
                // set.
                var linkEntries = tmpLinks.Select(link => new GUIDVerLinkEntry(
                    link.HpdGuid,
                    link.PartName,
                    link.Variant,
                        GUIDVer.MAX_VER,
                    link.LinkCategory,
                    link.Required ? LinkType.Required : LinkType.RequiredIfUsed,
                        link.Count,
                    link.Unit,
                        link.Placement ?? string.Empty)).ToList();


                // Each GUID in the group is read again and gets the same new link set. Its
                // required and required-if-used links are replaced, and the part is saved. A GUID
                // that cannot be read is skipped.
                foreach (var ver in guidVers)
                {
                    var oldPart = Processors.PartProcessor.GetPartFromMasterData(trans, ver.GUID);
                    if (oldPart == null)
                    {
                        continue;
                    }

                    oldPart.Links.RemoveAll(link => link.Type == LinkType.RequiredIfUsed || link.Type == LinkType.Required);
                    oldPart.Links.AddRange(linkEntries);

                    Processors.PartProcessor.SavePartToMasterData(trans, oldPart);
                }
            }

            // The version is recorded in the caller's transaction, so it commits together with the
            // link changes in LowLevelUpgrade.
            SetLibraryVersion(9016, trans);
        }

        /// <summary>
        /// Changes the part-name primary key through the shared upgrade helper and records 9018 in
        /// the same transaction.
        /// </summary>
        private void UpgradeVersion_9017To9018()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9018);
                SqlCommonDbUpgrades.AddTypeToPartNamePrimaryKey(transaction, Hpd);
                SetLibraryVersion(9018, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds Cpm columns and records 9022. On any error the transaction is rolled back and only
        /// the message is logged, so the version stays at 9021 and the exception does not reach the
        /// caller.
        /// </summary>
        private void UpgradeVersion_9021To9022()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                try
                {
                    DebugWrite_UpgradeStart(9022);

                    SqlCommonDbUpgrades.CreateSomeCpmColumns(transaction);

                    SetLibraryVersion(9022, transaction);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    DebugWrite(e.Message);
                }
            }
        }

        /// <summary>
        /// Runs only when the 9016 step did not run in the same upgrade; it changes the link
        /// structure and records 9019 in one transaction.
        /// </summary>
        private void UpgradeVersion_9018To9019()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(ActiveConnection, IsolationLevel.Serializable))
            {
                this.DebugWrite_UpgradeStart(9019);
                ChangeHpdLinksStructure(transaction);
                SetLibraryVersion(9019, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Converts links from the child-id form to the name form. It reads all links with the
        /// child's category, variant, Cpm part number and accessory-list name, then deletes every
        /// link row. Next it drops the child index, the primary key and id_child, and adds part
        /// name, variant, version and category columns. Finally it re-inserts each link whose
        /// parent, child and type are known, all pointing at GUIDVer.MAX_VER. The rows must be read
        /// before the delete, because id_child is dropped afterwards.
        /// </summary>
        private void ChangeHpdLinksStructure(IDbTransaction trans)
        {
            var hpdChildKey = new TableColumnKey(Hpd.Link.TableName, @"id_child");

            // The full joins keep a link whether its child maps to an accessory list or to a Cpm
            // part. The where clause drops rows that did not come from a link.
            var hpdLinks = new Select(Hpd.Link.AllColumns, Hpd.Part.Category, Hpd.Mapping.CpmVariantId, Cpm.Part.PartNumber, Cpm.AccessoryList.Name)
                {
                    From = Hpd.Link.TableName,
                    Join = new Join(Hpd.Part.TableName, hpdChildKey, Hpd.Part.Id)
                        .JoinTo(Hpd.MappingAccessoryList.TableName, Hpd.Part.Guid, Hpd.MappingAccessoryList.Guid, JoinType.Full)
                        .JoinTo(Cpm.AccessoryList.TableName, Cpm.AccessoryList.Id, Hpd.MappingAccessoryList.CpmAccessoryListId, JoinType.Full)
                        .JoinTo(Hpd.Mapping.TableName, Hpd.Part.Guid, Hpd.Mapping.Guid, JoinType.Full)
                        .JoinTo(Cpm.Part.TableName, Cpm.Part.Id, Hpd.Mapping.CpmPartId, JoinType.Full),
                    Where = Hpd.Link.IdParent.IsNotNull() & Hpd.Link.Type.IsNotNull()
                }.GetRows(trans);

            new Delete(Hpd.Link.TableName).Execute(trans);

            //drop index
            SqlUpdateHelper.DropIndex(trans, Hpd.Link.TableName, "_child");
            //drop primary key
            if (SqlUpdateHelper.PrimaryKeyExists(trans, Hpd.Link.TableName, @"PK_link"))
            {
                SqlUpdateHelper.DropPrimaryKey(trans, Hpd.Link.TableName, @"PK_link");
            }
            //drop column id_child
            SqlUpdateHelper.DropColumn(trans, Hpd.Link.TableName, @"id_child");
            //add columns part_name, variant, version, category
            SqlUpdateHelper.AddNewUnicodeVarcharColumn(trans, Hpd.Link.TableName, Hpd.Link.PartName.Column, 255, string.Empty, false);
            SqlUpdateHelper.AddNewUnicodeVarcharColumn(trans, Hpd.Link.TableName, Hpd.Link.Variant.Column, 3, string.Empty, false);
            SqlUpdateHelper.AddNewIntColumn(trans, Hpd.Link.TableName, Hpd.Link.Version.Column, false, false);
            SqlUpdateHelper.AddNewIntColumn(trans, Hpd.Link.TableName, Hpd.Link.Category.Column, false, false);

            foreach (var row in hpdLinks)
            {
                int hpdIdP = row[Hpd.Link.IdParent].SafeCastValue<int>() ?? -1;
                int hpdIdC = row[hpdChildKey].SafeCastValue<int>() ?? -1;
                int linkType = row[Hpd.Link.Type].SafeCastValue<int>() ?? -1;
                var categoryType = (CategoryType)(row[Hpd.Part.Category].SafeCastValue<int>() ?? 0);
                double count = row[Hpd.Link.Count].SafeCastValue<double>() ?? 0;
                int unit = row[Hpd.Link.Unit].SafeCastValue<int>() ?? -1;
                string placement = row[Hpd.Link.Placement].SafeCastRef<string>() ?? string.Empty;
                if (hpdIdP != -1 && hpdIdC != -1 && linkType != -1)
                {
                    // Accessory-list children are stored with variant "1" and the AccessoryList
                    // category. Part children take their mapped Cpm variant and the Part category.
                    if (categoryType == CategoryType.AccessoryList)
                    {
                        string partName = row[Cpm.AccessoryList.Name].SafeCastRef<string>();      
                        var selectData = new SqlData
                        {
                            {Hpd.Link.IdParent, hpdIdP},
                            {Hpd.Link.PartName, partName},
                            {Hpd.Link.Variant, "1"},
                            {Hpd.Link.Version, GUIDVer.MAX_VER},
                            {Hpd.Link.Category, (int)LinkCategory.AccessoryList},
                            {Hpd.Link.Type, linkType},
                            {Hpd.Link.Unit, unit},
                            {Hpd.Link.Count, count},
                            {Hpd.Link.Placement, placement},
                        };
                        new Insert(Hpd.Link.TableName, selectData).Execute(trans);
                    }
                    else
                    {
                        string partName = row[Cpm.Part.PartNumber].SafeCastRef<string>();
                        string variant = row[Hpd.Mapping.CpmVariantId].SafeCastRef<string>();
                        var selectData = new SqlData
                        {
                            {Hpd.Link.IdParent, hpdIdP},
                            {Hpd.Link.PartName, partName},
                            {Hpd.Link.Variant, variant},
                            {Hpd.Link.Version, GUIDVer.MAX_VER},
                            {Hpd.Link.Category, (int)LinkCategory.Part},
                            {Hpd.Link.Type, linkType},
                            {Hpd.Link.Unit, unit},
                            {Hpd.Link.Count, count},
                            {Hpd.Link.Placement, placement},
                        };
                        new Insert(Hpd.Link.TableName, selectData).Execute(trans);
                    }
                }
            }
        }

        /// <summary>
        /// Renames a database column.
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="tableName">Table in which to rename the column</param>
        /// <param name="columnName">Current name of the column</param>
        /// <param name="newColumnName">New name of the column</param>
        private void RenameTableColumn(IDbTransaction trans, string tableName, string columnName, string newColumnName)
        {
            // Table and column names go into the sp_rename statement text as they are given. The
            // only caller passes the fixed part table name, the old column name and the new one.
            SqlHelper.ExecuteNonQuery(trans, "EXEC sp_rename '" + tableName + "." + columnName + "', '" + newColumnName + "'");
        }

        private void DebugWrite_UpgradeStart(int toVersion)
        {
            DebugWrite_Upgrade("Starting upgrade to version {0}", toVersion);
        }

        private void DebugWrite_Upgrade(string msg, params object[] args)
        {
            DebugWrite("DB Upgrade - " + msg.FormatMe(args));
        }

        /// <summary>
        /// DebugWrite_UpgradeStart and DebugWrite_Upgrade add prefixes and format the message with
        /// FormatMe. This method ignores a null message and writes only to the verbose log.
        /// </summary>
        private void DebugWrite(string msg, params object[] args)
        {
            if (msg == null)
            {
                return;
            }
            
            Log.WriteVerbose("Sql MasterData Provider: " + msg.FormatMe(args));
        }
        #region IDisposable Support
        /// <summary>
        /// Closes the underlying SQL connection when it is not already closed. Errors while closing
        /// are logged and not thrown. Nothing else is released.
        /// </summary>
        public void Dispose()
        {
            try
            {
                var connection = SqlHelper.GetSqlConnection(ActiveConnection);
                if (connection != null && (connection.State != ConnectionState.Closed))
                {
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
            }
        }
        #endregion

        /// <summary>
        /// Clears only the part processor's part cache.
        /// </summary>
        public void ClearCache()
        {
            Processors.PartProcessor.ClearPartCache();
        }
        
        /// <summary>
        /// Helper class for part link reipmport
        /// </summary>
        private class LinkItem : IEquatable<LinkItem>
        {
            /// <summary>
            /// HpdParentId and CpmParentId identify the parent in each table set, with -1 for
            /// unknown. HpdGuid is null for links read from Cpm until the 9016 import looks up the
            /// child.
            /// </summary>
            public int HpdParentId;
            public int CpmParentId;
            public string HpdGuid;
            public string PartName;
            public string Variant;
            public LinkCategory LinkCategory;
            public string Placement;
            public bool Required;
            /// <summary>
            /// Count is a quantity for measured units and a number of entries when Unit equals
            /// LinkUnitAccessories.
            /// </summary>
            public double Count;
            public int Unit;

            /// <summary>
            /// Copies every field except HpdGuid, and sets Count to 1 for accessory-unit links so
            /// that each copy stands for one entry.
            /// </summary>
            public LinkItem CloneAsSingleEntry()
            {
                return new LinkItem
                {
                    HpdParentId = HpdParentId,
                    CpmParentId = CpmParentId,
                    PartName = PartName,
                    Variant = Variant,
                    LinkCategory = LinkCategory,
                    Placement = Placement,
                    Required = Required,
                    Count = Unit == LinkUnitAccessories ? 1 : Count,
                    Unit = Unit,
                };
            }

            /// <summary>
            /// Equality ignores the parent ids, GUID, count and unit. Links to the same child with
            /// the same placement, required flag and category therefore compare equal, which the
            /// 9016 import relies on when grouping.
            /// </summary>
            public bool Equals(LinkItem other)
            {
                if (other == null)
                {
                    return false;
                }
                if (ReferenceEquals(this, other))
                {
                    return true;
                }
                return string.Equals(PartName, other.PartName) && string.Equals(Variant, other.Variant) &&
                       string.Equals(Placement, other.Placement) && Required == other.Required &&
                       LinkCategory == other.LinkCategory;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj.GetType() != this.GetType())
                {
                    return false;
                }
                return Equals((LinkItem) obj);
            }

            /// <summary>
            /// Combines the same five fields that Equals compares, multiplying by 397 and XOR-ing,
            /// so equal links always get equal hash codes.
            /// </summary>
            public override int GetHashCode()
            {
                return ((((((PartName?.GetHashCode() ?? 0) * 397) ^
                          (Variant?.GetHashCode() ?? 0)) * 397 ^
                         (Placement?.GetHashCode() ?? 0)) * 397 ^
                       Required.GetHashCode()) * 397) ^
                       LinkCategory.GetHashCode();
            }

            /// <summary>
            /// Links read from Hpd are always part links with no placement. Required means the
            /// stored type equals Required, and missing ids and units become -1.
            /// </summary>
            public static LinkItem FromHpdData(SqlData data)
            {
                var item = new LinkItem
                {
                    HpdParentId = data[TableList.HpdCpm.Link.IdParent].SafeCastValue<int>() ?? -1,
                    CpmParentId = data[TableList.HpdCpm.Mapping.CpmPartId].SafeCastValue<int>() ?? -1,
                    HpdGuid = data[TableList.HpdCpm.Mapping.Guid].SafeCastRef<string>(),
                    PartName = data[TableList.HpdCpm.Link.PartName].SafeCastRef<string>(),
                    Variant = data[TableList.HpdCpm.Link.Variant].SafeCastRef<string>(),
                    LinkCategory = LinkCategory.Part,
                    Placement = null,
                    Required = (data[TableList.HpdCpm.Link.Type].SafeCastValue<int>() ?? -1) == (int)LinkType.Required,
                    Count = data[TableList.HpdCpm.Link.Count].SafeCastValue<double>() ?? 0,
                    Unit = data[TableList.HpdCpm.Link.Unit].SafeCastValue<int>() ?? -1,
                };
                return item;
            }

            /// <summary>
            /// Every Cpm accessory position becomes one link of count 1 in accessory units. The
            /// part type column decides between accessory list and part, and Necessary decides
            /// Required, with false when it is missing.
            /// </summary>
            public static LinkItem FromCpmData(SqlData data)
            {
                var item = new LinkItem
                {
                    HpdParentId = -1,
                    CpmParentId = data[TableList.Cpm.AccessoryPosition.Id].SafeCastValue<int>() ?? -1,
                    HpdGuid = null,
                    PartName = data[TableList.Cpm.AccessoryPosition.PartNr].SafeCastRef<string>(),
                    Variant = data[TableList.Cpm.AccessoryPosition.Variant].SafeCastRef<string>(),
                    LinkCategory =
                        (data[TableList.Cpm.AccessoryPosition.PartType].SafeCastValue<short>() ?? -1) ==
                        (short)PlatformPartType.AccessoryList
                            ? LinkCategory.AccessoryList
                            : LinkCategory.Part,
                    Placement = data[TableList.Cpm.AccessoryPosition.Placement].SafeCastRef<string>(),
                    Required = data[TableList.Cpm.AccessoryPosition.Necessary].SafeCastValue<bool>() ?? false,
                    Count = 1,
                    Unit = -1,
                };
                return item;
            }
        }
    }
}
