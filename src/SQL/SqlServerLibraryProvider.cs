/*
 * Serves a parts library from a SQL Server database through the ILibraryProvider interface:
 * categories, parts with their properties, links, part names and tags, plus materials, patterns
 * and raw binary blobs. Connect must run first, because it builds the SqlServerInternal helper
 * held in _db, the query manager and the SqlStorage reader. Most later calls either go through _db
 * or open a serializable transaction on the active connection. Most writes end with
 * _db.SetLastUpdate, so GetLastestAction can report the change. Parts are versioned and grouped
 * into variants that share a name and a major.minor version, and UpdatePart and the CanUse checks
 * keep those groups consistent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.Persistence.Serialization;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Appearance;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using VersionService = QUADATO.Harness.Core.Utils.Utils;
using Bitmap = System.Drawing.Bitmap;

namespace QUADATO.Harness.StdProviders.SQL
{
    public class SqlServerLibraryProvider : ILibraryProvider
    {
        public const string PLG_NAME = "STDProvider.Mssql.Internal";

        /// <summary>
        /// Shortcut to the table and column descriptors used to build every Select below; values
        /// are read back from SqlData rows with the same descriptors.
        /// </summary>
        private Hpd Hpd => TableList.HpdSql;

        private SqlServerInternal _db;
        private bool _ReadOnly;

        private Connection _activeConn;
        private Storage.SqlStorage _storage;

        #region Public and local funtions

        /// <summary>
        /// This provider does not support this method: it reports a failure through RedPillMod and
        /// returns an empty string instead of a value.
        /// </summary>
        public string GeneratePropertyValue(PropDef Property)
        {
            RedPillMod.Fail("Calling of not implemented method GeneratePropertyValue()","dev.owner");
            return string.Empty;
        }

        /// <summary>
        /// Reads every property definition inside one serializable transaction, which is committed
        /// after the read.
        /// </summary>
        public List<PropDef> GetAllProperties()
        {
            List<PropDef> props;

            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                props = _db.GetAllProperties(t);
                t.Commit();
            }

            return props;
        }

        /// <summary>
        /// The connection and read-only flag are stored before Disconnect, which only closes an
        /// earlier _db, so a second Connect replaces the previous session. A new SqlServerInternal
        /// and QueryManager are then built. The SqlConnection obtained below only supplies the
        /// connection string and is disposed when its block ends. The database name comes from the
        /// connection's additional info under the DbName key.
        /// </summary>
        public void Connect(Connection cn, bool IsRO)
        {
            _ReadOnly = IsRO;
            _activeConn = cn;

            this.Disconnect();

            //setup Connection
            _db = new SqlServerInternal(this);
            Queries = new QueryManager(() => new SqlQueryNew(this));
            Log.WriteVerbose("Loading BeltatroDBProvider...");

            using (var conn = cn.GetSqlConnection())
            {
                _storage = new StdProviders.Storage.SqlStorage(cn);

                //try connecting to the database
                _db.Connect(conn.ConnectionString, cn.AditionalInfo.GetString(Core.Constants.AdditionalInfoKeys.DbName), cn);
            }

            // for sql always save after connecting
            if (!string.IsNullOrEmpty(cn.Path))
            {
                // Only connections that have a file path are saved; a connection with an empty
                // path is left unsaved.
                cn.Save();
            }

            Log.WriteVerbose("BeltatroDBProvider started correctly...");
        }

        //retrieve a category with all subcategories
        public Category GetCategory(string path)
        {
            return (_db.Cat_GetCat(path));
        }

        //Clears the CategoryList and refresh the list from the Database
        public bool GetCategories(CategoryList categoryList, params CategoryType[] categoryTypes)
        {
            // A null or empty type list means no filter, so every category is loaded. Otherwise
            // only categories of the given types are added to categoryList.
            if (categoryTypes != null && categoryTypes.Length > 0)
            {
                return (_db.Cat_GetCatsByTypes(categoryTypes, categoryList));
            }

            return (_db.Cat_GetAllCats(categoryList));
        }

        //Add a category to the database
        public void RegisterCategory(Category cat)
        {
            _db.Cat_RegisterCategory(cat);
        }

        /// <summary>
        /// Builds one entry for each part-name row. Rows whose name is null are skipped, a missing
        /// version becomes 0, and a missing category type is cast from 0. An empty result returns
        /// the empty list from inside the transaction.
        /// </summary>
        public List<PartNameGuidVerCat> GetAllPartNames()
        {
            List<PartNameGuidVerCat> data = new List<PartNameGuidVerCat>();

            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                List<SqlData> res = SqlServerHelper.SelectHpdParts().GetRows(t);

                if (res == null || res.Count == 0)
                {
                    return data;
                }

                foreach (SqlData row in res)
                {
                    string partName = row[Hpd.PartName.Name].SafeCastRef<string>();
                    if (partName != null)
                    {
                        string partVariant = row[Hpd.Part.Variant].SafeCastRef<string>();
                        string partGuid = row[Hpd.Part.Guid].SafeCastRef<string>();
                        int partVersion = row[Hpd.Part.Version].SafeCastValue<int>() ?? 0;
                        CategoryType partCatType = (CategoryType)(row[Hpd.Category.Type].SafeCastValue<int>() ?? 0);
                        PartNameGuidVerCat resulData = new PartNameGuidVerCat(partName, partVariant, partGuid,
                            partVersion, partCatType);
                        data.Add(resulData);
                    }
                }

                return data;
            }
        }

        //Retrieve a part from the database
        public GenericPart GetPart(GUIDVer gv)
        {
            GenericPart part;

            // FillPart returns true when no part was found at either the exact version or its
            // revision range, so a miss gives null rather than an exception. Any exception from
            // the lookups is wrapped in LibraryProviderConnectionException, with the original as
            // the inner exception.
            try
            {
                if (FillPart(gv, out part))
                {
                    return null;
                }

                // Closure parts are never marked as variants. Any other part is a variant when
                // FindAllVariants returns more than one same-name row with its major.minor
                // version.
                part.IsVariant = part.Category.Type != CategoryType.Closure && IsInVariant(part);
                part.GroupId = part.ComposeGroupId();
                return part;
            }
            catch (Exception e)
            {
                throw new QUADATO.Harness.Core.Library.Exceptions.LibraryProviderConnectionException(null, e);
            }
        }

        /// <summary>
        /// Returns the category types under which parts with this exact name and variant are filed.
        /// The query already asks for DISTINCT; the in-memory Distinct keeps the list unique even
        /// when a null type and a stored 0 both become the same enum value.
        /// </summary>
        public List<CategoryType> GetPartCategories(string partNumber, string partVariant)
        {
            List<SqlData> data;

            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                data = new SqlCommon.SqlHelpers.Select(
                    Hpd.Category.Type
                )
                {
                    Distinct = true,
                    From = Hpd.Part.TableName,
                    Join = new Join(
                        Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category
                    ).JoinTo(
                        Hpd.PartName.TableName, Hpd.PartName.IdPart, Hpd.Part.Id
                    ),
                    Where = Hpd.PartName.Name == partNumber& Hpd.Part.Variant == partVariant,
                }.GetRecords(t).ToList();
            }

            List<CategoryType> resultData = new List<CategoryType>();

            if (data.IsNullOrEmpty())
            {
                return resultData;
            }

            foreach (SqlData row in data)
            {
                var category = (CategoryType)(row[Hpd.Category.Type].SafeCastValue<int>() ?? 0);
                resultData.Add(category);
            }

            return resultData.Distinct().ToList();
        }

        /// <summary>
        /// Loads a part together with its values, part names, links and tags, and returns true when
        /// the part is missing or false when it was filled. The exact version is tried first. On a
        /// miss, the version is widened with GetFullRevisionRange and the two bounds of that range
        /// are queried, so a request for one revision can fall back to another revision in that
        /// range.
        /// </summary>
        bool FillPart(GUIDVer gv, out GenericPart part)
        {
            part = _db.Part_GetPart(gv.GUID, gv.Version);
            if (part == null)
            {
                var range = LibraryProviderExtensions.GetFullRevisionRange(gv.Version);
                part = _db.Part_GetPartLOHI(gv.GUID, range.Item1, range.Item2);
                if (part == null)
                    return true;
            }

            // These reads use part.iTag, set by the part query above, so they must come after it.
            _db.Val_ReadValuesByID(part, part.iTag);
            _db.Com_GetPartNamesByDocID(part.iTag, part);
            // GetLinksForParts takes a map from id to part, so the single part is wrapped in a
            // one-entry dictionary.
            _db.GetLinksForParts(new Dictionary<int, GenericPart> { { part.iTag, part } });
            _db.tag_GetTagsByID(part.iTag, part);
            return false;
        }

        /// <summary>
        /// A count of 1 can be the part alone, so more than one row is needed to call it a variant.
        /// </summary>
        bool IsInVariant(GenericPart part)
        {
            return (FindAllVariants(part).Count > 1);
        }

        /// <summary>
        /// Finds every non-Closure part whose part name equals this part's name with IdMan equal to
        /// 1, and returns the guid, name, variant and version columns. Callers filter these rows
        /// further.
        /// </summary>
        private List<SqlData> FindAllPartsWithName(GenericPart part)
        {
            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                return new SqlCommon.SqlHelpers.Select(
                    Hpd.Part.Guid, Hpd.PartName.Name, Hpd.Part.Variant, Hpd.Part.Version
                )
                {
                    From = Hpd.Part.TableName,
                    Join = new Join(
                        Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart
                    ).JoinTo(
                        Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category
                    ),
                    Where = Hpd.PartName.Name == part.Name & Hpd.PartName.IdMan == 1&
                            Hpd.Category.Type != CategoryType.Closure,
                }.GetRecords(t).ToList();
            }
        }

        /// <summary>
        /// Keeps only rows whose version has the same major and minor numbers as the given part,
        /// and drops rows with a null version. For example, with a part at 2.4.1, rows at 2.4.0 and
        /// 2.4.7 are kept and a row at 2.5.0 is dropped.
        /// </summary>
        private List<SqlData> FindAllVariants(GenericPart part)
        {
            List<SqlData> parts = FindAllPartsWithName(part);

            var origPartVer = PartVersion.FromInt(part.Version);

            return parts.Where(p =>
            {
                var tmp = p[Hpd.Part.Version].SafeCastValue<int>();

                if (tmp == null)
                {
                    return false;
                }

                var pVer = PartVersion.FromInt(tmp.Value);

                //only sameminor versions allowed, e.g. 1.2.3 and 1.3.5 will be new variants
                return pVer.Minor == origPartVer.Minor && pVer.Major == origPartVer.Major;

            }).ToList();
        }

        /// <summary>
        /// Loads all parts of a category in bulk. Part_GetPartsByCat fills a local map keyed by id
        /// and is also given partDict. Values, links, part names and tags are then attached through
        /// that map by category id, and finally each part's group id is composed. The map only
        /// serves as an index for these bulk reads and is cleared before returning; the method
        /// always returns true.
        /// </summary>
        public bool GetParts(Category cat, GenericPartDict partDict)
        {
            int CatId = _db.Cat_GetCatID(cat.Path, (int)cat.Type);

            var dict = new Dictionary<int, GenericPart>();

            _db.Part_GetPartsByCat(cat, CatId, dict, partDict);
            _db.Val_ReadValuesByCAT(CatId, dict);
            _db.GetLinksForParts(dict);
            _db.Com_GetPartnamesByCat(dict,CatId);
            _db.tag_GetTagsByCat(dict, CatId);

            // Group ids are composed only after all related data has been attached to each part.
            dict.Values.ForEach(p =>
            {
                p.GroupId = p.ComposeGroupId();
            });



            dict.Clear();

            return true;
        }

        /// <summary>
        /// Same bulk pattern as the category overload, but keyed by guid: the parts for that guid
        /// go into partList and the local map, then values, links, part names and tags are
        /// attached. Unlike the category overload, this one does not compose group ids.
        /// </summary>
        public bool GetParts(string guid, GenericPartList partList)
        {
            Dictionary<int, GenericPart> idparts = new Dictionary<int, GenericPart>();

            _db.Part_GetParts(guid, idparts, partList);
            _db.Val_ReadValuesByUname(guid, idparts);
            _db.GetLinksForParts(idparts);
            _db.com_GetPartnamesByUname(idparts, guid);
            _db.tag_GetTagsByUname(idparts, guid);

            idparts.Clear();

            return true;
        }

        //Check if ERP is markes as a erp source. If so it must be shared between all variants
        public bool CanUseErp(string erp, GenericPart genericPart)
        {
            // An empty ERP number never conflicts.
            if (erp.IsNullOrEmpty())
            {
                return true;
            }

            var allVersionsAndVariants = new List<GUIDVer>();

            // Collects the guid and version of every same-name non-Closure part, skipping rows
            // with a null guid or version. This set forms the group of versions and variants that
            // may share the ERP number.
            FindAllPartsWithName(genericPart).ForEach(p =>
            {
                var guid = p[Hpd.Part.Guid].SafeCastRef<string>();
                var version = p[Hpd.Part.Version].SafeCastValue<int>();

                if (guid == null || version == null)
                {
                    return;
                }

                var guidVer = new GUIDVer(guid, version.Value);
                allVersionsAndVariants.Add(guidVer);
            });

            // The cache is filled with the ERP_Number values of the parts returned by SelectParts,
            // and it then decides whether this part may use erp, given the collected group.
            var cache = new PropertyValueCache();
            cache.Init(_db.SelectParts(new List<FLEX_PROPERTY> { FLEX_PROPERTY.ERP_Number }));

            return cache.CanUseSharedProperty(erp, allVersionsAndVariants, genericPart.GuidVer);
        }

        /// <summary>
        /// Decides whether partName and partVariant may be stored on the part at guidVer. Closure
        /// parts are checked only against other Closure parts, and all other types only against
        /// non-Closure parts. No match gives Ok. A match gives DifferentPart when guidVer has no
        /// stored part or its stored name differs.
        /// </summary>
        public CanUsePartNameResult CanUsePartName(string partName, string partVariant, GUIDVer guidVer, CategoryType type)
        {
            List<SqlData> data;

            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                var select = new SqlCommon.SqlHelpers.Select(
                    Hpd.Part.Guid, Hpd.PartName.Name, TableList.HpdSql.Part.Variant, Hpd.Part.Version, Hpd.Category.Type)
                {
                    From = Hpd.Part.TableName,
                    Join = new Join(
                        Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart
                    ).JoinTo(
                        Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category
                    ),
                    Where = Hpd.PartName.Name == partName & Hpd.PartName.IdMan == 1,
                };

                //if part is no enum, exclude enums !
                if (type == CategoryType.Closure)
                {
                    select.Where &= Hpd.Category.Type == type;
                }
                else
                {
                    select.Where &= Hpd.Category.Type != CategoryType.Closure;
                }
                data = select.GetRecords(t).ToList();
            }

            if (data.IsNullOrEmpty())
            {
                return CanUsePartNameResult.Ok;
            }

            //partname allready in use. But is it from the same part?
            GenericPart partFromDb = GetPart(guidVer);

            if (partFromDb == null)
            {
                return CanUsePartNameResult.DifferentPart;
            }

            if (partFromDb.Name != partName)
            {
                return CanUsePartNameResult.DifferentPart;
            }

            ///now check that the variant name is still unique. since
            ///each part could be a different version, it's possible that the opened part changes the version to
            ///an version already used in another part.
            if (type != CategoryType.Closure && partFromDb.Variant != partVariant)
            {
                foreach (var row in data)
                {
                    var versionFromDb = row[Hpd.Part.Version].SafeCastValue<int>();
                    var variantFromDb = row[TableList.HpdSql.Part.Variant].SafeCastRef<string>();

                    if (variantFromDb == null || variantFromDb != partVariant || versionFromDb == null)
                    {
                        continue;
                    }

                    // A row with the requested variant whose version shares major.minor with
                    // guidVer means another part already holds this variant. For example, asking
                    // for variant "B" at 3.1.x while a row has "B" at 3.1.0 gives
                    // SamePartReference; the same row at 3.2.0 does not.
                    if (PartVersion.SameMajorMinor(versionFromDb.Value, guidVer.Version))
                    {
                        return CanUsePartNameResult.SamePartReference;
                    }
                }
            }

            return CanUsePartNameResult.Ok;
        }

        /// <summary>
        /// Returns false when any non-Closure part with this name (IdMan 1) and this variant has a
        /// version with the same major and minor numbers as version. Rows with a null version are
        /// ignored, and no rows means the name is free.
        /// </summary>
        public bool CanUseNewVariantName(string partName, string partVariant, PartVersion version)
        {
            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                var data = new SqlCommon.SqlHelpers.Select(
                    Hpd.Part.Version
                )
                    {
                        From = Hpd.Part.TableName,
                        Join = new Join(
                                Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart
                            ).JoinTo(
                                Hpd.Category.TableName, Hpd.Category.Id, Hpd.Part.Category
                            ),
                        Where = Hpd.PartName.Name == partName & Hpd.PartName.IdMan == 1 &
                                Hpd.Part.Variant == partVariant & Hpd.Category.Type != CategoryType.Closure,
                    }
                    .GetRecords(t);

                foreach (var row in data)
                {
                    var tmp = row[Hpd.Part.Version].SafeCastValue<int>();

                    if (tmp == null)
                    {
                        continue;
                    }

                    if (PartVersion.SameMajorMinor(tmp.Value, version.ToInt()))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        //Register a bunch of parts to the database in one category
        public void RegisterParts(List<GenericPart> Parts, Category cat)
        {
            // The category is registered once and its id is reused for every part, each written
            // with part id -1 as RegisterPart(part) also does. The last-update stamp is written
            // only once, after all parts.
            var catId = _db.Cat_RegisterCategory(cat);

            foreach (GenericPart p in Parts)
            {
                InnerWritePart(p, catId, -1);
            }

            _db.SetLastUpdate();
        }

        //Register a single part to the database
        public void RegisterPart(GenericPart part)
        {
            RegisterPart(part, -1);
        }

        /// <summary>
        /// Registers the part's category and writes the part under it. A category id of 0 or below
        /// stops here, without writing the part or stamping the last update. SavePartData passes
        /// the id of the row it just removed; public callers pass -1.
        /// </summary>
        private void RegisterPart(GenericPart part, int id)
        {
            int CatId = _db.Cat_RegisterCategory(part.Category);

            if (CatId <= 0)
            {
                return;
            }

            InnerWritePart(part, CatId, id);

            _db.SetLastUpdate();
        }

        /// <summary>
        /// Writes a part and all of its child rows. Parts already flagged Registered, and parts
        /// that Part_RegisterPart reports as not new, are left alone, so their properties, links,
        /// names and tags are not written again.
        /// </summary>
        private void InnerWritePart(GenericPart part, int idcat, int idPart)
        {
            if (part.Registered)
            {
                return;
            }

            //Register Part
            int PartId;
            bool isnew;
            PartId = _db.Part_RegisterPart(part, idcat, out isnew, idPart);
            if (!isnew)
            {
                return;
            }

            //Register and write Properties
            foreach (QUADATO.Harness.Core.Props.Property prop in part.Properties.Values)
            {
                // Properties tagged "deleted" are not written. A property definition missing from
                // the library is registered first. If that also gives -1, a warning is logged, the
                // value is skipped and the remaining properties are still written.
                if (prop.Tag.GetValue<bool>("deleted") != true)
                {
                    int PropId = _db.Prop_GetPropertyID(prop.PropDef);
                    if (PropId == -1)
                    {
                        //property doesn't exist in library
                        PropId = _db.Prop_RegisterProperty(prop.PropDef);
                        if (PropId == -1)
                        {
                            Log.Warn("Registering  of property {0} failed", prop.PropDef);
                            continue;
                        }
                    }

                    _db.Val_AddPartValue(PartId, PropId, prop.ValueHolder);
                }
            }

            //Register and write Links
            foreach (GUIDVerLinkEntry link in part.Links)
            {
                // A null placement is stored as an empty string.
                _db.link_AddLink(PartId, link.PartName, link.Variant, link.Version, link.Category, link.Type,
                    link.Count_Unit, link.Unit, link.Placement ?? string.Empty);
            }

            // count makes only the first entry of part.PartNames pass true to Com_AddCompPartName.
            // A company not yet known (id 0 or below) is added before its name is written.
            int count = 0;
            //Register and write Partnames
            foreach (PartnameValue pv in part.PartNames)
            {
                var CompanyId = _db.Com_GetCompanyID(pv.Company);
                if (CompanyId <= 0)
                {
                    CompanyId = _db.Com_AddCompany(pv.Company);
                }

                _db.Com_AddCompPartName(CompanyId, PartId, pv.Name, (int)pv.Type, (count == 0));
                count++;
            }

            //registery tags
            if (part.Tags != null)
            {
                foreach (string tag in part.Tags)
                {
                    _db.tag_AddTag(PartId, tag);
                }
            }
        }

        /// <summary>
        /// Renumbers the stored version of the part at gv to newver and stamps the last update.
        /// </summary>
        public void UpdatePartVersion( GUIDVer gv,  int newver)
        {
            _db.U_UpdatePartVersion(gv.GUID, gv.Version, newver);
            _db.SetLastUpdate();
        }

        //Update one particular part

        public void UpdatePart(GenericPart part, GenericPart origPart = null)
        {
            // The edited part is saved first. The variant propagation below only runs when the
            // original is given and its variant-common properties differ from the edited part's.
            SavePartData(part);

            // find all parts with same partnumber as the update
            // but which is not the same version/variant.
            // if the common properties if the parts are differernt
            // make a new version of these parts
            if (origPart == null || part.VariantCommonPropertyEquals(origPart))
            {
                return;
            }

            List<GenericPart> differentVariants = new GenericPartList();

            // Closure parts have no variants, so the list stays empty for them. For other parts,
            // every same-name part sharing origPart's major.minor is loaded with FillPart. Rows
            // with a DBNull guid or version are skipped, and parts FillPart cannot load leave
            // comparePart null and are not added.
            if (part.PartType != CategoryType.Closure)
            {
                var allVariants = FindAllVariants(origPart);

                foreach (var variant in allVariants)
                {
                    if (variant[Hpd.Part.Guid] is DBNull || variant[Hpd.Part.Version] is DBNull)
                    {
                        continue;
                    }

                    string guid = (string)variant[Hpd.Part.Guid];
                    int version = (int)variant[Hpd.Part.Version];

                    var guidver = new GUIDVer(guid, version);
                    FillPart(guidver, out var comparePart);

                    if (comparePart != null)
                    {
                        differentVariants.Add(comparePart);
                    }
                }
            }

            // remove original part
            differentVariants.RemoveAll(p =>
                p.Name == part.Name && p.Version == part.Version && p.GuidVer == part.GuidVer);

            // The edited part itself was removed just above, matched by name, version and
            // guid/version. Each remaining variant whose common properties differ takes the new
            // name, category and ERP number, gets its build version raised, is renumbered in the
            // database and is saved again.
            differentVariants.ForEach(p =>
            {
                if (p.VariantCommonPropertyEquals(part))
                {
                    return;
                }

                p.Name = part.Name; // set new partname
                p.Category = part.Category; // and category
                p.Properties[FLEX_PROPERTY.ERP_Number] =
                    part.Properties[FLEX_PROPERTY.ERP_Number]; // and erp

                // UpdatePartVersion is called with p's GuidVer while p.Version still holds the old
                // value, so the stored row is found under the old version before the in-memory
                // version changes.
                var curver = VersionService.IncrementBuildVersion(p.Version);
                UpdatePartVersion(p.GuidVer, curver);
                p.Version = curver;

                this.SavePartData(p);
            });
        }

        //Save all data to the db
        private void SavePartData(GenericPart p)
        {
            // Replaces an existing stored copy. When a row exists for this ID and version, the old
            // part and its part names are read, and the old row is removed with both trailing
            // flags false, while RemovePart passes true and the caller's removeLinks. If the name
            // or variant changed, RelinkParts receives the old part with its names loaded. The
            // part is then re-registered with the old row id, or -1 when none existed, and unused
            // custom properties are purged.
            int id = _db.Part_GetPartID(p.ID, p.Version);

            if (id > 0)
            {
                GenericPart oldPart = _db.Part_GetPart(p.GuidVer.GUID, p.Version);

                var parts = new Dictionary<int, GenericPart> { { oldPart.iTag, oldPart } };
                _db.com_GetPartnamesByUnameVersion(parts, oldPart.GuidVer.GUID, oldPart.GuidVer.Version);

                _db.Part_RemovePart(oldPart.iTag, oldPart.Name, oldPart.Variant, oldPart.Version, false, false);

                if (p.Name != oldPart.Name || p.Variant != oldPart.Variant)
                {
                    RelinkParts(p, parts.Values.ToList());
                }
            }
            RegisterPart(p, id);

            _db.RemoveUnusedCustomProperties();
        }

        /// <summary>
        /// Merging is not supported; every call throws NotSupportedException.
        /// </summary>
        public void MergePart(GenericPart existingPart, GenericPart newPart, IStorage storage)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// All relinks share one serializable transaction that is committed only after every part
        /// has been handled; an exception leaves it uncommitted.
        /// </summary>
        public void RelinkParts(GenericPart newPart, List<GenericPart> parts)
        {
            using (IDbTransaction t = ActiveConnection.BeginTransaction(IsolationLevel.Serializable))
            {
                foreach (var part in parts)
                {
                    SqlCommon.SqlCommon.RelinkPart(newPart, part, t, Hpd);
                }

                t.Commit();
            }
        }

        #endregion

        /// <summary>
        /// Returns the first entry that GetParts(guid) puts into the list, or null when the guid
        /// has no parts. Which version comes first depends on the order in which Part_GetParts
        /// fills the list.
        /// </summary>
        public GenericPart GetHighestVersionPart(string guid)
        {
            GenericPart part = null;

            GenericPartList partList = new GenericPartList();

            GetParts(guid, partList);

            if (partList.Count > 0)
            {
                return partList[0];
            }

            return part;
        }

        public List<string> GetAllFamilies()
        {
            return _db.Q_GetAllFamilies();
        }

        public List<string> GetAllCompanies()
        {
            return _db.Q_GetAllCompanies();
        }

        /// <summary>
        /// The database id is looked up from the part's ID and version. The removal is followed by
        /// a purge of unused custom properties and a last-update stamp.
        /// </summary>
        public void RemovePart(GenericPart part, bool removeLinks)
        {
            var id = _db.Part_GetPartID(part.ID, part.Version);

            _db.Part_RemovePart(id, part.Name, part.Variant, part.Version, true, removeLinks);
            _db.RemoveUnusedCustomProperties();
            _db.SetLastUpdate();
        }

        public void RemoveCategory(Category c)
        {
            _db.Cat_RemoveCategory(c);
            _db.SetLastUpdate();
        }

        /// <summary>
        /// A category exists when its path resolves to a positive id; its type plays no part in
        /// this check.
        /// </summary>
        public bool CategoryExist(Category category)
        {
            return _db.Cat_GetCatID(category.Path) > 0;
        }

        /// <summary>
        /// Swaps a category for one of a new type at the same path, but only when the existing
        /// category is found and holds no parts; otherwise nothing changes and false is returned.
        /// The old category is removed before the new one is registered.
        /// </summary>
        public bool ChangeCategoryType(Category newCategory)
        {
            int id = _db.Cat_GetCatID(newCategory.Path);

            if (id <= 0)
                return false;

            GenericPartDict tmp = new GenericPartDict();
            GetParts(_db.Cat_GetCat(id), tmp);

            if (tmp.Count > 0)
                return false;

            RemoveCategory(_db.Cat_GetCat(id));
            RegisterCategory(newCategory);
            return true;
        }

        /// <summary>
        /// Returns a new SqlSettings instance on every call.
        /// </summary>
        public ILibrarySystemSettings GetSystemSettings()
        {
            return new SqlSettings();
        }

        /// <summary>
        /// Set in Connect to a manager whose factory creates a new SqlQueryNew bound to this
        /// provider; null before the first Connect.
        /// </summary>
        public IQueryManager Queries { get; private set; }

        #region IPluginDescriptor Members

        public string PluginName => PLG_NAME;

        /// <summary>
        /// The description text is looked up from the LRS singleton under the Core and
        /// MSSQL_Library keys.
        /// </summary>
        public string PluginDescription => Singleton<Common.LrsSystem.LRS>.Instance["Core", "MSSQL_Library",
            "MSSQL_Library"];

        public int PluginVersion => 1;

        #endregion

        public void Dispose()
        {
            Disconnect();
            Log.WriteVerbose("BeltatroDBProvider disposed");
        }

        /// <summary>
        /// Does nothing before the first Connect, while _db is still null.
        /// </summary>
        private void Disconnect()
        {
            if (_db != null)
            {
                _db.Disconnect();
            }
        }

        /// <summary>
        /// Read-only state comes from the database helper, not from the flag passed to Connect.
        /// </summary>
        public bool IsLibraryReadOnly => _db.IsReadOnly();

        public SupportedFeatures SupportedFeatures => SupportedFeatures.PartRevision |
            SupportedFeatures.AppearanceMaterial | SupportedFeatures.AppearancePattern |
            SupportedFeatures.BinaryData | SupportedFeatures.PartVariants | SupportedFeatures.PartFamilies;

        /// <summary>
        /// The SqlStorage created in Connect; null before the first Connect.
        /// </summary>
        public IStorageRead StorageRead => _storage;

        /// <summary>
        /// Stores a material or pattern under "material" or "pattern" followed by id. For a
        /// Material, ShouldSerializeFunc leaves every member whose name contains "Map" out of the
        /// main blob and is reset afterwards. Each diffuse, normal and reflection bitmap that is
        /// present is then stored as its own blob under the key plus " diffuse", " normal" or "
        /// refl". For example, id "42" gives "material42" and "material42 diffuse".
        /// </summary>
        private void SaveAppearance(string id, bool pattern, object data)
        {
            var saveid = (pattern ? "pattern" : "material") + id;
            var mat = data as Material;

            using (var s = new MemoryStream())
            {
                if (mat != null)
                {
                    mat.ShouldSerializeFunc = p => (!p.Contains("Map"));
                }

                Serializer.Serialize(s, data);
                SaveBinaryData(saveid, s.ToArray());
                if (mat != null)
                {
                    mat.ShouldSerializeFunc = null;
                }
            }

            if (mat != null)
            {
                BitmapObjectParser parser = new BitmapObjectParser();
                if (mat.DiffuseMap != null)
                {
                    SaveBinaryData(saveid + " diffuse",
                        parser.GetBinaryData(mat.DiffuseMap));
                }

                if (mat.NormalMap != null)
                {
                    SaveBinaryData(saveid + " normal",
                        parser.GetBinaryData(mat.NormalMap));
                }

                if (mat.ReflectionMap != null)
                {
                    SaveBinaryData(saveid + " refl",
                        parser.GetBinaryData(mat.ReflectionMap));
                }
            }
        }

        /// <summary>
        /// Reverses SaveAppearance: the main blob under table plus id is deserialized. For a
        /// Material, each bitmap blob that exists is attached as a lazy loader, so a bitmap is only
        /// read when first requested.
        /// </summary>
        private T GetAppearance<T>(string id, bool pattern)
        {
            string table = pattern ? "pattern" : "material";
            T data;
            using (var fs = ReadBinaryData(table + id))
            {
                fs.Position = 0L;
                data = Serializer.Deserialize<T>(fs);
            }

            var mat = data as Material;
            if (mat != null)
            {
                if (_db._bin_HasBinaryData(table + id + " diffuse"))
                {
                    mat.SetUpLazyLoaderDiffuse(() => LazyBitmapLoaderFunc(table + id + " diffuse"));
                }

                if (_db._bin_HasBinaryData(table + id + " normal"))
                {
                    mat.SetUpLazyLoaderNormal(() => LazyBitmapLoaderFunc(table + id + " normal"));
                }

                if (_db._bin_HasBinaryData(table + id + " refl"))
                {
                    mat.SetUpLazyLoaderReflection(() => LazyBitmapLoaderFunc(table + id + " refl"));
                }
            }

            return data;
        }

        /// <summary>
        /// The bitmap built on the stream is copied into a second Bitmap, so the returned image no
        /// longer needs the stream, which is disposed when the using block ends.
        /// </summary>
        Bitmap LazyBitmapLoaderFunc(string id)
        {
            Bitmap bm = null;
            using (var fs = ReadBinaryData(id))
            {
                fs.Position = 0L;
                bm = new Bitmap( new Bitmap(fs));
            }

            return bm;
        }

        /// <summary>
        /// This provider never asks for a save after loading.
        /// </summary>
        public bool IsSaveNeedAfterLoad(LibEntity entity)
        {
            return false;
        }

        /// <summary>
        /// The database row is created first and the blobs second; the blob key is built from
        /// _db.GS(m.Id).
        /// </summary>
        public bool RegisterMaterial(Material m)
        {
            _db.CreatePatMat(m.Id, m.Version, m.Name, false);
            SaveAppearance(_db.GS(m.Id), false, m);
            _db.SetLastUpdate();
            return true;
        }

        public bool RegisterPattern(Pattern m)
        {
            _db.CreatePatMat(m.Id, m.Version, m.Name, true);
            SaveAppearance(_db.GS(m.Id), true, m);
            _db.SetLastUpdate();
            return true;
        }

        /// <summary>
        /// Null is written to each blob key: a material resets its main blob and all three bitmap
        /// keys, while DeletePattern resets only its main key.
        /// </summary>
        public bool DeleteMaterial(Material m)
        {
            _db.DeletePatMat(m.Id, false);
            var id = "material" + _db.GS(m.Id);
            SaveBinaryData(id, null);
            SaveBinaryData(id + " diffuse", null);
            SaveBinaryData(id + " normal", null);
            SaveBinaryData(id + " refl", null);
            _db.SetLastUpdate();
            return true;
        }

        public bool DeletePattern(Pattern m)
        {
            _db.DeletePatMat(m.Id, true);
            SaveBinaryData("pattern" + _db.GS(m.Id), null);
            _db.SetLastUpdate();
            return true;
        }

        /// <summary>
        /// Falls back to RegisterMaterial when no row exists. When the stored version differs from
        /// m.Version, null is written to the four blobs under the stored key res.Item1. The
        /// material is then saved under the key from GS(m.Id), and the row gets the new version and
        /// name.
        /// </summary>
        public bool UpdateMaterial(Material m)
        {
            var res = _db.GetPatMat(m.Id, false);

            if (res == null)
            {
                return RegisterMaterial(m);
            }

            if (res.Item2 != m.Version)
            {
                string BaseName = "material" + res.Item1;
                SaveBinaryData(BaseName, null);
                SaveBinaryData(BaseName + " diffuse", null);
                SaveBinaryData(BaseName + " normal", null);
                SaveBinaryData(BaseName + " refl", null);
            }

            SaveAppearance(_db.GS(m.Id), false, m);
            _db.UpdatePatMat(m.Id, m.Version, m.Name, false);
            _db.SetLastUpdate();
            return true;
        }

        /// <summary>
        /// Same flow as UpdateMaterial, with only the single pattern blob to reset.
        /// </summary>
        public bool UpdatePattern(Pattern m)
        {
            var res = _db.GetPatMat(m.Id, true);

            if (res == null)
            {
                return RegisterPattern(m);
            }

            if (res.Item2 != m.Version)
            {
                SaveBinaryData("pattern" + res.Item1, null);
            }

            SaveAppearance(_db.GS(m.Id), true, m);
            _db.UpdatePatMat(m.Id, m.Version, m.Name, true);
            _db.SetLastUpdate();
            return true;
        }

        /// <summary>
        /// The rows are read eagerly with ToArray, but each material is only deserialized while the
        /// result is enumerated, so enumerating twice reads the blobs twice.
        /// </summary>
        public IEnumerable<Material> GetAllMaterials()
        {
            return
                _db.GetPatMats(false).ToArray()
                    .Select(r => GetAppearance<Material>(r.Item1, false));
        }

        public IEnumerable<Pattern> GetAllPatterns()
        {
            return
                _db.GetPatMats(true).ToArray()
                    .Select(r => GetAppearance<Pattern>(r.Item1, true));
        }

        /// <summary>
        /// Returns null when no material row matches uid; otherwise the material is loaded from the
        /// same key used for saving.
        /// </summary>
        public Material GetMaterial(Guid uid)
        {
            var pm = _db.GetPatMat(uid, false);
            if (pm != null)
            {
                return GetAppearance<Material>(pm.Item1, false);
            }
            return null;
        }

        public Pattern GetPattern(Guid uid)
        {
            var pm = _db.GetPatMat(uid, true);
            if (pm != null)
            {
                return GetAppearance<Pattern>(pm.Item1, true);
            }
            return null;
        }

        /// <summary>
        /// Reads and writes pass the same -150000 first argument, so data saved here is found again
        /// by ReadBinaryData.
        /// </summary>
        public void SaveBinaryData(string id, byte[] data)
        {
            _db._bin_Write(-150000, id, data);
        }

        public bool HasBinaryData(string id)
        {
            return _db._bin_HasBinaryData(id);
        }

        /// <summary>
        /// The whole blob is wrapped in a new MemoryStream; GetAppearance and LazyBitmapLoaderFunc
        /// reset Position to 0 before reading.
        /// </summary>
        public Stream ReadBinaryData(string id)
        {
            return new MemoryStream(_db._bin_Read(-150000, id));
        }

        public Connection ActiveConnection => _activeConn;

        /// <summary>
        /// Uses the same serializable isolation as the transactions opened inside this class.
        /// </summary>
        internal IDbTransaction BeginTransaction()
        {
            return ActiveConnection.BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// Returns the value last stored by SetLastUpdate, which most write methods above call.
        /// </summary>
        public double GetLastestAction()
        {
            return _db.GetLastUpdate();
        }

        public int GetPartCount(CategoryType type)
        {
            return _db.GetPartCount((int)type);
        }

        /// <summary>
        /// Returns false before the first Connect, while no database helper exists yet.
        /// </summary>
        public bool IsConnected()
        {
            if (_db == null)
            {
                return false;
            }

            return _db.IsConnected();
        }

        /// <summary>
        /// Renames a category and stamps the last update.
        /// </summary>
        public void UpdateCategoryName(string oldname, string newname)
        {
            _db.UpdateCat(oldname, newname);
            _db.SetLastUpdate();
        }

        public List<string> GetAllTags()
        {
            return _db.GetAllTags();
        }

        public void DeleteTag(string tag)
        {
            _db.tag_deleteTag(tag);
            _db.SetLastUpdate();
        }

        /// <summary>
        /// Delegates to the SqlStorage created in Connect.
        /// </summary>
        public bool StorageValidateData(int fid, out string errmsg)
        {
            return _storage.StorageValidateData(fid, out errmsg);
        }

        /// <summary>
        /// Delegates to the database helper's Lock and returns its result.
        /// </summary>
        public bool LockLibrary()
        {
            return this._db.Lock();
        }
    }
}
